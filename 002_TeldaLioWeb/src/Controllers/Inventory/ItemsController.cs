/*
 * Serves items over HTTP under api/Items and passes each action to ItemService. It offers a paged
 * listing with text, category and type filters, two lookup routes for item units, a per-item unit
 * list for pickers, and create, update and delete. Apart from the permissions query, every action
 * first awaits PermissionService.EnsureAsync for the current user, the aPr() form string and an
 * action-specific column. The service is called only once that await completes. Paged routes echo
 * the requested page and pageSize back beside the items and total.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using static daa.hnb;

namespace TeldaLio.Web.Controllers.Inventory;

[ApiController]
[Route("api/[controller]")]
[RequireFeature("Items")]
public sealed class ItemsController : ControllerBase
{
    private readonly ItemService _itemService;
    private readonly PermissionService _permissions;

    private const string FormName = "FrmItems";

    public ItemsController(ItemService itemService, PermissionService permissions)
    {
        _itemService = itemService;
        _permissions = permissions;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var p = await _permissions.GetPermissionsAsync(CurrentUserId(), aPr());
        return Ok(p);
    }

    /// <summary>
    /// page and pageSize default to 1 and 30 when absent and are passed to the service as given, so
    /// any range handling happens there.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> GetItems(
        [FromQuery] string? q,
        [FromQuery] int? categoryId,
        [FromQuery] int? itemType,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        await EnsureAsync(aUA());
        // The service returns an (items, total) tuple; total is sent with the page, so total 95
        // with pageSize 30 would span four pages.
        var (items, total) = await _itemService.GetItemsAsync(q, categoryId, itemType, page, pageSize);
        return Ok(new { items, total, page, pageSize });
    }

    /// <summary>
    /// The literal segment lookup cannot collide with the {id:int} route, since that one only
    /// matches integer segments.
    /// </summary>
    [HttpGet("lookup")]
    public async Task<IActionResult> LookupItemUnits(
        [FromQuery] string? q,
        [FromQuery] int limit = 20)
    {
        await EnsureAsync(aUA());
        var rows = await _itemService.SearchItemUnitsAsync(q, limit);
        return Ok(rows);
    }

    [HttpGet("lookup/browse")]
    public async Task<IActionResult> BrowseItemUnits(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20)
    {
        await EnsureAsync(aUA());
        var (items, total) = await _itemService.BrowseItemUnitsAsync(page, pageSize);
        return Ok(new { items, total, page, pageSize });
    }

    /// <summary>
    /// storeId is optional and is forwarded as null when the query omits it.
    /// </summary>
    [HttpGet("{itemId:int}/units")]
    public async Task<IActionResult> GetItemUnitsForPicker(
        int itemId,
        [FromQuery] int? storeId)
    {
        await EnsureAsync(aUA());
        var rows = await _itemService.GetItemUnitsForPickerAsync(itemId, storeId);
        return Ok(rows);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetItemById(int id)
    {
        await EnsureAsync(aUA());
        var item = await _itemService.GetItemByIdAsync(id);
        return item is null ? NotFound(new { message = DGo() }) : Ok(item);
    }

    /// <summary>
    /// With [ApiController], a body that fails model validation gets an automatic 400 before this
    /// method runs.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> CreateItem([FromBody] SaveItemRequest request)
    {
        await EnsureAsync(aUb());
        var item = await _itemService.CreateItemAsync(request);
        // Location is the DGN() string followed by the new ItemID.
        return Created($"{DGN()}{item.ItemID}", item);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateItem(int id, [FromBody] SaveItemRequest request)
    {
        await EnsureAsync(aUD());
        var item = await _itemService.UpdateItemAsync(id, request);
        return item is null ? NotFound(new { message = DGP() }) : Ok(item);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteItem(int id)
    {
        await EnsureAsync(aUe());
        return await _itemService.DeleteItemAsync(id) ? Ok(new { message = DGO() }) : NotFound(new { message = DGn() });
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
    private Task EnsureAsync(string col) => _permissions.EnsureAsync(CurrentUserId(), aPr(), col);
}
