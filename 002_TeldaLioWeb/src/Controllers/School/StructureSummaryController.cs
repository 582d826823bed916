/*
 * Returns the whole school structure summary from SchoolStructureService when the SchoolStructure
 * feature is on.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

[ApiController]
[Route("api/structure")]
[RequireFeature("SchoolStructure")]
public sealed class StructureSummaryController : ControllerBase
{
    private readonly SchoolStructureService _structureService;
    private readonly PermissionService _permissions;

    public StructureSummaryController(SchoolStructureService structureService, PermissionService permissions)
    {
        _structureService = structureService;
        _permissions = permissions;
    }

    [HttpGet]
    public async Task<IActionResult> GetStructure()
    {
        // Only sign-in is checked here, with no form permission, so any authenticated user can
        // read the summary.
        _permissions.EnsureAuthenticated(HttpContext);

        var structure = await _structureService.GetStructureAsync();
        return Ok(structure);
    }
}
