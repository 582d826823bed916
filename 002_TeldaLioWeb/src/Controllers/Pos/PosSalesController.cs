/*
 * Handles point-of-sale sales for the FullCommercial feature: completing a sale, holding a cart,
 * listing held carts, recalling one and deleting one. Each action checks a permission column on
 * the FrmInvoicePos form, then passes the request and the caller's id to PosSaleService.
 * PosShiftsController uses the same form name, so both controllers read the same permission rows.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models.Pos;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Pos;

[ApiController]
[Route("api/pos/sales")]
[RequireFeature("FullCommercial")]
public sealed class PosSalesController : ControllerBase
{
    private readonly PosSaleService _sales;
    private readonly PermissionService _permissions;
    private const string FormName = "FrmInvoicePos";

    public PosSalesController(PosSaleService sales, PermissionService permissions)
    {
        _sales = sales;
        _permissions = permissions;
    }

    /// <summary>
    /// Each action calls this twice, once for the check and once for the service, and each call
    /// reads HttpContext again.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);

    [HttpPost]
    public async Task<IActionResult> Sell([FromBody] PosSaleRequest request)
    {
        // A sale needs the Add right; every read action below needs only View.
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.Add);
        var result = await _sales.SellAsync(request, Uid());
        return Ok(result);
    }

    [HttpPost("hold")]
    public async Task<IActionResult> Hold([FromBody] PosHoldRequest request)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.Add);
        var held = await _sales.HoldAsync(request, Uid());
        // The held record is returned together with a message that includes its HoldLabel.
        return Ok(new { held, message = $"فاکتور {held.HoldLabel} معلق شد" });
    }

    [HttpGet("held")]
    public async Task<IActionResult> ListHeld([FromQuery] long shiftId)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.View);
        // The caller's id goes to the service along with shiftId, so the listing can depend on who
        // is asking.
        var held = await _sales.ListHeldAsync(shiftId, Uid());
        return Ok(held);
    }

    [HttpGet("held/{heldId:long}")]
    public async Task<IActionResult> Recall(long heldId)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.View);
        var cart = await _sales.RecallAsync(heldId, Uid());
        return Ok(cart);
    }

    [HttpDelete("held/{heldId:long}")]
    public async Task<IActionResult> DeleteHeld(long heldId)
    {
        // Discarding a held cart is checked against Add rather than Delete, so the same right that
        // allows holding also allows deleting.
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.Add);
        await _sales.DeleteHeldAsync(heldId, Uid());
        return Ok(new { message = "فاکتور معلق حذف شد" });
    }
}
