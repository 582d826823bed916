/*
 * Serves HTTP endpoints for listing, creating, updating and deleting school sections, and only
 * when the SchoolStructure feature is enabled. Each action first gets the caller's user id from
 * the HttpContext through PermissionService. It then checks a permission column against this
 * controller's form name, and only after that calls SchoolStructureService. The controller itself
 * maps only one service result to an error: a null update becomes 404.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// مدیریت بخش‌های ساختار مدرسه. مجوزها از نام فرم FrmSchoolSections خوانده می‌شوند.
/// </summary>
[ApiController]
[Route("api/structure/sections")]
[RequireFeature("SchoolStructure")]
public sealed class SectionsController : ControllerBase
{
    private readonly SchoolStructureService _structureService;
    private readonly PermissionService _permissions;

    /// <summary>
    /// Key passed to every permission lookup here, so the rows for this form decide what a user may
    /// do on these routes.
    /// </summary>
    private const string FormName = "FrmSchoolSections";

    public SectionsController(
        SchoolStructureService structureService,
        PermissionService permissions)
    {
        _structureService = structureService;
        _permissions = permissions;
    }

    /// <summary>
    /// فهرست بخش‌ها با فیلتر اختیاری سال تحصیلی، کلاس و پایه.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetSections(
        [FromQuery] int? yearId = null, [FromQuery] int? classId = null,
        [FromQuery] int? gradeId = null)
    {
        // توان خواندن روی همین فرم یا یکی از فرم‌های خوانندهٔ AcademicLookups کافی است.
        await _permissions.EnsureAnyAsync(CurrentUserId(), PermissionColumns.Read, [FormName, .. AcademicLookups.ReaderForms]);
        // Null filters are passed to the service unchanged; the service decides how a missing
        // year, class or grade narrows the list.
        var sections = await _structureService.GetSectionsAsync(yearId, classId, gradeId);
        return Ok(sections);
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Returns the caller's permission set for this form without any Ensure check first, so any
        // user who reaches the route can read their own rights.
        var permissions = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(permissions);
    }

    [HttpPost]
    public async Task<IActionResult> CreateSection([FromBody] SaveSectionRequest request)
    {
        var userId = CurrentUserId();
        // The check runs before the service call, so a user without Save never reaches the create
        // logic.
        await _permissions.EnsureAsync(userId, FormName, PermissionColumns.Save);
        var section = await _structureService.CreateSectionAsync(request, userId);
        // The Location header is built from RouteFragments.ApiStructure plus the new SectionID,
        // and the created section is the response body.
        return Created($"{RouteFragments.ApiStructure}/{section.SectionID}", section);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateSection(int id, [FromBody] SaveSectionRequest request)
    {
        var userId = CurrentUserId();
        // Updating checks the BtnSaveWithGrants column, not the Save column that creation checks.
        await _permissions.EnsureAsync(userId, FormName, PermissionColumns.BtnSaveWithGrants);
        var section = await _structureService.UpdateSectionAsync(id, request, userId);
        // A null result from the service is treated as a missing section and answered with 404 and
        // a message.
        return section is null ? NotFound(new { message = Messages.SectionNotFound }) : Ok(section);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteSection(int id)
    {
        var userId = CurrentUserId();
        await _permissions.EnsureAsync(userId, FormName, PermissionColumns.Delete);
        var result = await _structureService.DeleteSectionAsync(id, userId);
        // Whatever the service returns for the delete is sent back with 200; this action never
        // produces a 404 itself.
        return Ok(result);
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);

    private Task EnsureAsync(string permissionColumn)
        => _permissions.EnsureAsync(CurrentUserId(), FormName, permissionColumn);
}
