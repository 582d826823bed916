/*
 * Manages stores under api/Stores through StoreService: optional text search, fetch by id, create,
 * update and delete. Every data action first awaits PermissionService.EnsureAsync with the current
 * user, the aqg() form and a column chosen per action. A check that throws therefore stops the
 * request before StoreService is touched. Missing records on read, update or delete come back as
 * 404 with a message object.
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
public sealed class StoresController : ControllerBase
{
    private readonly StoreService _storeService;
    private readonly PermissionService _permissions;

    private const string FormName = "FrmStores";

    public StoresController(StoreService storeService, PermissionService permissions)
    {
        _storeService = storeService;
        _permissions = permissions;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var p = await _permissions.GetPermissionsAsync(CurrentUserId(), aqg());
        return Ok(p);
    }

    [HttpGet]
    public async Task<IActionResult> GetStores([FromQuery] string? q)
    {
        await EnsureAsync(aUA());
        var list = await _storeService.GetStoresAsync(q);
        return Ok(list);
    }

    /// <summary>
    /// The int route constraint means a non-numeric id never reaches this action; routing answers
    /// 404 instead.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetStoreById(int id)
    {
        await EnsureAsync(aUA());
        var store = await _storeService.GetStoreByIdAsync(id);
        return store is null ? NotFound(new { message = DGR() }) : Ok(store);
    }

    [HttpPost]
    public async Task<IActionResult> CreateStore([FromBody] SaveStoreRequest request)
    {
        await EnsureAsync(aUb());
        var store = await _storeService.CreateStoreAsync(request);
        // Location is the DGp() string followed by the new StoreID.
        return Created($"{DGp()}{store.StoreID}", store);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateStore(int id, [FromBody] SaveStoreRequest request)
    {
        await EnsureAsync(aUD());
        var store = await _storeService.UpdateStoreAsync(id, request);
        return store is null ? NotFound(new { message = DGr() }) : Ok(store);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteStore(int id)
    {
        await EnsureAsync(aUe());
        // false from the service yields 404 with DGQ()'s message, and true yields 200 with
        // DGq()'s.
        return await _storeService.DeleteStoreAsync(id) ? Ok(new { message = DGq() }) : NotFound(new { message = DGQ() });
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
    private Task EnsureAsync(string col) => _permissions.EnsureAsync(CurrentUserId(), aqg(), col);
}
