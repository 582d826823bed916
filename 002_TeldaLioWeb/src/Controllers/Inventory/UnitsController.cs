/*
 * Manages units under api/Units with search, fetch, create, update and delete, each forwarded to
 * UnitService. It follows the same pattern as the other inventory controllers. The permissions
 * route returns the current user's set for the aqX() form unchecked. Every other action awaits a
 * check on that form with its own column before calling the service.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using static daa.hnb;

namespace TeldaLio.Web.Controllers.Inventory;

[ApiController]
[Route("api/[controller]")]
[RequireFeature("Inventory")]
public sealed class UnitsController : ControllerBase
{
    private readonly UnitService _unitService;
    private readonly PermissionService _permissions;

    private const string FormName = "FrmUnits";

    public UnitsController(UnitService unitService, PermissionService permissions)
    {
        _unitService = unitService;
        _permissions = permissions;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var p = await _permissions.GetPermissionsAsync(CurrentUserId(), aqX());
        return Ok(p);
    }

    /// <summary>
    /// q is optional, and a missing value is passed to the service as null.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetUnits([FromQuery] string? q)
    {
        await EnsureAsync(aUA());
        var list = await _unitService.GetUnitsAsync(q);
        return Ok(list);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetUnitById(int id)
    {
        await EnsureAsync(aUA());
        var unit = await _unitService.GetUnitByIdAsync(id);
        return unit is null ? NotFound(new { message = DGu() }) : Ok(unit);
    }

    [HttpPost]
    public async Task<IActionResult> CreateUnit([FromBody] SaveUnitRequest request)
    {
        await EnsureAsync(aUb());
        var unit = await _unitService.CreateUnitAsync(request);
        // Location is the DGT() string followed by the new UnitID, and the body is the created
        // unit.
        return Created($"{DGT()}{unit.UnitID}", unit);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateUnit(int id, [FromBody] SaveUnitRequest request)
    {
        await EnsureAsync(aUD());
        var unit = await _unitService.UpdateUnitAsync(id, request);
        // A null result from UpdateUnitAsync is answered as 404 with DGV()'s message.
        return unit is null ? NotFound(new { message = DGV() }) : Ok(unit);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteUnit(int id)
    {
        await EnsureAsync(aUe());
        return await _unitService.DeleteUnitAsync(id) ? Ok(new { message = DGU() }) : NotFound(new { message = DGt() });
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
    /// <summary>
    /// The user id is resolved from HttpContext on each call, so it reflects the request being
    /// served.
    /// </summary>
    private Task EnsureAsync(string col) => _permissions.EnsureAsync(CurrentUserId(), aqX(), col);
}
