/*
 * Serves the academic-year API. Each action reads the caller's user id from the HTTP context,
 * awaits a permission check through PermissionService, then hands the work to
 * SchoolStructureService and maps the result to an HTTP response. Listing accepts view rights on
 * this form or on the lookup forms in AcademicLookups, while writes need add, edit or delete
 * rights on this form. Closing and reopening a year also need a system-admin check.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/structure/academic-years")]
[RequireFeature("Settings")]
public sealed class AcademicYearsController : ControllerBase
{
    /// <summary>
    /// Permission form name checked by the actions in this controller, and the only form whose
    /// rights GetPermissions reports.
    /// </summary>
    private const string FormName = "FrmAcademicYears";
    private readonly SchoolStructureService _structureService;
    private readonly PermissionService _permissions;

    public AcademicYearsController(SchoolStructureService structureService, PermissionService permissions)
    {
        _structureService = structureService;
        _permissions = permissions;
    }

    [HttpGet]
    public async Task<IActionResult> GetAcademicYears()
    {
        // Puts this form first and appends the nine lookup forms, giving ten names, which are
        // passed to EnsureAnyAsync so rights on any one of them can admit the request.
        string[] forms = [FormName, .. AcademicLookups.ReaderForms];
        await _permissions.EnsureAnyAsync(CurrentUserId(), FormView.BtpView, forms);

        var years = await _structureService.GetAcademicYearsAsync();
        return Ok(years);
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Returns the caller's rights on this form only, not on the reader forms that the listing
        // accepts.
        var permissions = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(permissions);
    }

    [HttpPost]
    public async Task<IActionResult> CreateAcademicYear([FromBody] SaveAcademicYearRequest request)
    {
        var uid = CurrentUserId();
        await _permissions.EnsureAsync(uid, FormName, FormView.BtpAdd);
        var created = await _structureService.CreateAcademicYearAsync(request, uid);
        return Created($"{FormView.CalcYearByDate}{created.AcademicYearID}", created);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateAcademicYear(int id, [FromBody] SaveAcademicYearRequest request)
    {
        var uid = CurrentUserId();
        await _permissions.EnsureAsync(uid, FormName, FormView.BtpEdit);
        var updated = await _structureService.UpdateAcademicYearAsync(id, request, uid);
        // A null result from the service is answered with 404 and a message body instead of 200.
        return updated is null ? NotFound(new { message = FormView.AcademicYearNotFound }) : Ok(updated);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteAcademicYear(int id)
    {
        var uid = CurrentUserId();
        await _permissions.EnsureAsync(uid, FormName, FormView.BtpDelete);
        var deleted = await _structureService.DeleteAcademicYearAsync(id, uid);
        // Unlike update, the service result is returned with 200 as it is; no null check maps it
        // to 404.
        return Ok(deleted);
    }

    [HttpPost("{id:int}/close")]
    public async Task<IActionResult> Close(int id, [FromBody] YearClosureRequest? req)
    {
        var uid = CurrentUserId();
        // The system-admin check runs before the form edit check, and the state change is reached
        // only after both awaited checks return.
        await _permissions.EnsureSystemAdminAsync(uid, FormView.CloseAcYear);
        await _permissions.EnsureAsync(uid, FormName, FormView.BtpEdit);

        // The body is optional; with no body the reason passed is null, and true marks the year
        // closed.
        var item = await _structureService.SetAcademicYearClosedAsync(id, true, req?.Reason, uid);

        return item is null ? NotFound(new { message = FormView.AcademicYearNotFound }) : Ok(item);
    }

    [HttpPost("{id:int}/reopen")]
    public async Task<IActionResult> Reopen(int id, [FromBody] YearClosureRequest? req)
    {
        var uid = CurrentUserId();
        await _permissions.EnsureSystemAdminAsync(uid, FormView.ReopenAcYear);
        await _permissions.EnsureAsync(uid, FormName, FormView.BtpEdit);

        // Same path as Close but with false, so the year is marked open again.
        var item = await _structureService.SetAcademicYearClosedAsync(id, false, req?.Reason, uid);

        return item is null ? NotFound(new { message = FormView.AcademicYearNotFound }) : Ok(item);
    }

    [HttpPost("{id:int}/copy")]
    public async Task<IActionResult> CopyYearStructure(int id, [FromBody] CopyYearRequest req)
    {
        var uid = CurrentUserId();
        await _permissions.EnsureAsync(uid, FormName, FormView.BtpAdd);
        // Copies the structure of year id into req.NewYear, with CopySubjectAssignments passed
        // through as given.
        var result = await _structureService.CopyYearStructureAsync(id, req.NewYear, req.CopySubjectAssignments, uid);
        return Created($"{FormView.CalcYearByDate}{result.NewYearID}", result);
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);

    private Task EnsureAsync(string permissionColumn)
        => _permissions.EnsureAsync(CurrentUserId(), FormName, permissionColumn);

    public sealed record YearClosureRequest(string? Reason);
}

public static class AcademicLookups
{
    public const string StageNotFoundMessage = "مقطع یافت نشد.";

    /// <summary>
    /// Lookup forms whose view rights also admit reading the year list through GetAcademicYears.
    /// </summary>
    public static readonly string[] ReaderForms =
    [
        FormView.Country,
        FormView.Cities,
        FormView.Zones,
        FormView.NationalIDTypes,
        FormView.Board,
        FormView.Subjects,
        FormView.Groups,
        FormView.Classes,
        FormView.Sections,
    ];
}
