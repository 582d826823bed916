/*
 * Handles class CRUD under api/structure/classes, behind the "SchoolStructure" feature filter.
 * Each action checks one permission column on "FrmSchoolClasses" through the permission service
 * and then delegates to the school structure service. The lookup endpoint is the exception: it
 * checks view permission against this form together with the forms in AcademicLookups.ReaderForms.
 * Create and update use the same request shape, and write actions pass the caller's id on to the
 * service.
 */
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/structure/classes")]
[Filters.RequireFeature("SchoolStructure")]
public sealed class ClassesController(
    SchoolStructureService structureService,
    PermissionService permissions) : ControllerBase
{
    private const string FormName = "FrmSchoolClasses";

    [HttpGet]
    public async Task<IActionResult> GetClasses(
        [FromQuery] int? gradeId = null,
        [FromQuery] int? yearId = null)
    {
        await EnsureAsync(PermissionColumns.CanView);
        var items = await structureService.GetClassesAsync(gradeId, yearId);
        return Ok(items);
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var permissionSet = await permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(permissionSet);
    }

    [HttpGet("lookup")]
    public async Task<IActionResult> GetClassLookup()
    {
        // Builds one array from this form plus every entry of AcademicLookups.ReaderForms and
        // checks CanView across all of them in a single call.
        await permissions.EnsureAnyAsync(
            CurrentUserId(),
            PermissionColumns.CanView,
            [FormName, .. AcademicLookups.ReaderForms]);

        var items = await structureService.GetClassLookupAsync();
        return Ok(items);
    }

    [HttpPost]
    public async Task<IActionResult> CreateClass([FromBody] SaveClassRequest request)
    {
        // Captured once so the permission check and the service call use the same id.
        var userId = CurrentUserId();
        await permissions.EnsureAsync(userId, FormName, PermissionColumns.CanAdd);

        var item = await structureService.CreateClassAsync(request, userId);
        // Returns 201 with a location built from the new ClassID, e.g. /api/structure/classes/42
        // when ClassID is 42.
        return Created($"/api/structure/classes/{item.ClassID}", item);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateClass(int id, [FromBody] SaveClassRequest request)
    {
        var userId = CurrentUserId();
        await permissions.EnsureAsync(userId, FormName, PermissionColumns.CanChange);

        var item = await structureService.UpdateClassAsync(id, request, userId);
        // A null from the service means no class matched the id, so the caller gets 404.
        return item is null ? NotFound(new { message = "کلاس یافت نشد" }) : Ok(item);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteClass(int id)
    {
        var userId = CurrentUserId();
        await permissions.EnsureAsync(userId, FormName, PermissionColumns.CanDelete);

        var result = await structureService.DeleteClassAsync(id, userId);
        // Whatever the service returns for the delete is sent back with status 200.
        return Ok(result);
    }

    private int CurrentUserId() => permissions.GetUserId(HttpContext);

    /// <summary>
    /// Shortcut for a check on this controller's form; only GetClasses uses it.
    /// </summary>
    private Task EnsureAsync(string permissionColumn) =>
        permissions.EnsureAsync(CurrentUserId(), FormName, permissionColumn);
}
