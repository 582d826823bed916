/*
 * Exposes item categories over HTTP under api/ItemCategories: list with optional search text,
 * fetch one, create, update and delete, each passed to ItemCategoryService. Every action except
 * the permissions query first awaits a PermissionService check. That check covers the current
 * user, the form string from aPo() and a column string chosen per action. Because of the await,
 * ItemCategoryService is only reached after the check completes without throwing.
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
public sealed class ItemCategoriesController : ControllerBase
{
    private readonly ItemCategoryService _categoryService;
    private readonly PermissionService _permissions;

    private const string FormName = "FrmItemCategories";

    public ItemCategoriesController(ItemCategoryService categoryService, PermissionService permissions)
    {
        _categoryService = categoryService;
        _permissions = permissions;
    }

    /// <summary>
    /// Returns the permission set for the aPo() form without calling EnsureAsync, so it answers for
    /// any user who gets past the class-level filters.
    /// </summary>
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var p = await _permissions.GetPermissionsAsync(CurrentUserId(), aPo());
        return Ok(p);
    }

    [HttpGet]
    public async Task<IActionResult> GetCategories([FromQuery] string? q)
    {
        await EnsureAsync(aUA());
        var list = await _categoryService.GetCategoriesAsync(q);
        return Ok(list);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetCategoryById(int id)
    {
        await EnsureAsync(aUA());
        var category = await _categoryService.GetCategoryByIdAsync(id);
        // A null from the service becomes a 404 carrying a message object rather than an empty
        // 200.
        return category is null ? NotFound(new { message = DGM() }) : Ok(category);
    }

    [HttpPost]
    public async Task<IActionResult> CreateCategory([FromBody] SaveItemCategoryRequest request)
    {
        await EnsureAsync(aUb());
        var category = await _categoryService.CreateCategoryAsync(request);
        // The Location value is the DGk() string with the new CategoryId appended, so id 7 yields
        // that prefix followed by 7.
        return Created($"{DGk()}{category.CategoryId}", category);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> UpdateCategory(int id, [FromBody] SaveItemCategoryRequest request)
    {
        await EnsureAsync(aUD());
        var category = await _categoryService.UpdateCategoryAsync(id, request);
        return category is null ? NotFound(new { message = DGm() }) : Ok(category);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> DeleteCategory(int id)
    {
        await EnsureAsync(aUe());
        // The service's boolean picks the response: true gives 200 with DGl()'s message, false
        // gives 404 with DGL()'s.
        return await _categoryService.DeleteCategoryAsync(id) ? Ok(new { message = DGl() }) : NotFound(new { message = DGL() });
    }

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
    /// <summary>
    /// Reads the user id from HttpContext on each call; the form string is fixed to aPo() for every
    /// check in this controller.
    /// </summary>
    private Task EnsureAsync(string col) => _permissions.EnsureAsync(CurrentUserId(), aPo(), col);
}
