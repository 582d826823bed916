/*
 * Exposes the school grade list over HTTP, gated by the "SchoolStructure" feature. Each action
 * resolves the caller's user id through PermissionService, and all but the permissions query
 * enforce a permission column before delegating to SchoolStructureService. Reading the list
 * accepts view rights from several forms, while adding, editing and deleting require the matching
 * right on the grades form alone.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/structure/grades")]
[RequireFeature("SchoolStructure")]
public sealed class GradesController : ControllerBase
{
    private readonly SchoolStructureService _structureService;
    private readonly PermissionService _permissions;

    /// <summary>
    /// Permission form key for every check in this controller, and the form whose rights
    /// GetPermissions reports.
    /// </summary>
    private const string FormName = "FrmSchoolGrades";

    public GradesController(SchoolStructureService structureService, PermissionService permissions)
    {
        _structureService = structureService;
        _permissions = permissions;
    }

    [HttpGet]
    public async Task<IActionResult> GetGrades()
    {
        // EnsureAnyAsync passes if the user may view any form in the list: the grades form
        // followed by every AcademicLookups.ReaderForms entry. Screens that only read grades as
        // lookup data can therefore list them without rights on the grades form.
        await _permissions.EnsureAnyAsync(CurrentUserId(), PermissionSchema.AllowView, [FormName, .. AcademicLookups.ReaderForms]);
        var result = await _structureService.GetGradesAsync();
        return Ok(result);
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Only reports the caller's rights on the grades form and enforces none, so any user
        // reaching the endpoint gets an answer.
        var permissions = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(permissions);
    }

    [HttpPost]
    public async Task<IActionResult> CreateGrade([FromBody] SaveGradeRequest request)
    {
        var userId = CurrentUserId();
        await _permissions.EnsureAsync(userId, FormName, PermissionSchema.AllowAdd);

        var created = await _structureService.CreateGradeAsync(request, userId);
        // Responds 201 with a location built from the new GradeID.
        return Created($"/api/structure/grades/{created.GradeID}", created);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateGrade(int id, [FromBody] SaveGradeRequest request)
    {
        var userId = CurrentUserId();
        await _permissions.EnsureAsync(userId, FormName, PermissionSchema.AllowEdit);

        var updated = await _structureService.UpdateGradeAsync(id, request, userId);
        // A null result from the service becomes a 404 with an error message instead of an empty
        // 200.
        return updated is null ? NotFound(new { error = "الصف غير موجود." }) : Ok(updated);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteGrade(int id)
    {
        var userId = CurrentUserId();
        await _permissions.EnsureAsync(userId, FormName, PermissionSchema.AllowDelete);

        var result = await _structureService.DeleteGradeAsync(id, userId);
        return Ok(result);
    }

    private int CurrentUserId()
    {
        return _permissions.GetUserId(HttpContext);
    }

    private Task EnsureAsync(string permissionColumn)
    {
        return _permissions.EnsureAsync(CurrentUserId(), FormName, permissionColumn);
    }
}
