/*
 * Returns the invoice defaults resolved for the current user. The user must hold CanView on at
 * least one of several invoice screens, and the defaults are resolved according to whether the
 * requested kind is a return.
 */
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Inventory;

/// <summary>
/// Resolved invoice defaults for the logged-in user.
/// </summary>
[ApiController]
[Route("api/invoice-defaults")]
public sealed class InvoiceDefaultsController : ControllerBase
{
    /// <summary>
    /// These are the screens the view check is run against, all in one call.
    /// </summary>
    private static readonly string[] InvoiceScreens = ["FrmSaleInvoice", "FrmPurchaseInvoice", "FrmMedicinalDispensing", "FrmCustomerReturn", "FrmSupplierReturn"];
    private readonly InvoiceDefaultsService _defaults;
    private readonly PermissionService _permissions;

    public InvoiceDefaultsController(InvoiceDefaultsService defaults, PermissionService permissions)
    { _defaults = defaults; _permissions = permissions; }

    [HttpGet]
    public async Task<IActionResult> Get([FromQuery] string kind)
    {
        var uid = _permissions.GetUserId(HttpContext);
        await _permissions.EnsureAnyAsync(uid, "CanView", InvoiceScreens);
        // A null kind counts as not a return. The match is a case-insensitive substring, so
        // "SupplierReturn" and "return" both give true and "Sale" gives false.
        var isReturn = kind != null && kind.Contains("Return", StringComparison.OrdinalIgnoreCase);
        var d = await _defaults.ResolveAsync(uid, isReturn);
        return Ok(d);
    }
}
