/*
 * Handles purchase orders and quotations on the single route api/inventory/purchase-orders,
 * delegating storage to PurchaseOrderService. The permission form to check depends on a PoType
 * value: 2 selects apo(), and anything else, including a missing value, selects apK(). Listing,
 * reading, creating and updating follow that choice, while approve, cancel and convert-to-invoice
 * always check apK(). Conversion hands the InvoiceService instance to the purchase order service
 * along with the current user id.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using static daa.hnb;

namespace TeldaLio.Web.Controllers.Inventory;

[ApiController]
[Route("api/inventory/purchase-orders")]
[RequireFeature("Inventory")]
public sealed class PurchaseOrdersController : ControllerBase
{
    private readonly PurchaseOrderService _poSvc;
    private readonly InvoiceService       _invoiceSvc;
    private readonly PermissionService    _permissions;

    private const string PO_FORM = "FrmPurchaseOrders";
    private const string QT_FORM = "FrmQuotations";

    public PurchaseOrdersController(
        PurchaseOrderService poSvc,
        InvoiceService invoiceSvc,
        PermissionService permissions)
    {
        _poSvc       = poSvc;
        _invoiceSvc  = invoiceSvc;
        _permissions = permissions;
    }

    // ── Permissions ───────────────────────────────────────────────────────────

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions([FromQuery] int poType = 1)
    {
        // poType defaults to 1, so a request without it gets the permissions for the apK() form.
        var form = poType == 2 ? apo() : apK();
        var p = await _permissions.GetPermissionsAsync(CurrentUserId(), form);
        return Ok(p);
    }

    // ── List ──────────────────────────────────────────────────────────────────

    [HttpGet]
    public async Task<IActionResult> GetList(
        [FromQuery] int? poType,
        [FromQuery] int? status,
        [FromQuery] string? q,
        [FromQuery] int fiscalYearId = 0)
    {
        // A null poType compares unequal to 2, so an unfiltered list is checked against apK().
        string form = poType == 2 ? apo() : apK();
        await EnsureAsync(form, aUA());

        var rows = await _poSvc.GetListAsync(poType, status, q, fiscalYearId);
        return Ok(rows);
    }

    // ── Get one ───────────────────────────────────────────────────────────────

    [HttpGet("{id:long}")]
    public async Task<IActionResult> GetOne(long id)
    {
        // The record is loaded before the permission check because its stored PoType picks the
        // form, so a missing id returns 404 before any check runs.
        var po = await _poSvc.GetAsync(id);
        if (po is null) return NotFound();

        string form = po.PoType == 2 ? apo() : apK();
        await EnsureAsync(form, aUA());

        return Ok(po);
    }

    // -- Create --

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SavePoRequest req)
    {
        string form = req.PoType == 2 ? apo() : apK();
        await EnsureAsync(form, aUb());

        var id = await _poSvc.SaveAsync(req, CurrentUserId());
        // Replies 200 with the new id in poId rather than 201 Created.
        return Ok(new { poId = id });
    }

    // -- Update --

    [HttpPut("{id:long}")]
    public async Task<IActionResult> Update(long id, [FromBody] SavePoRequest req)
    {
        // The form here is chosen from the request body's PoType, not from the stored record.
        string form = req.PoType == 2 ? apo() : apK();
        await EnsureAsync(form, aUD());

        // The with-expression copies the request with PoID taken from the route, so any PoID sent
        // in the body is overridden.
        var withId = req with { PoID = id };
        await _poSvc.SaveAsync(withId, CurrentUserId());
        return Ok(new { poId = id });
    }

    // ── Approve (PO only) ─────────────────────────────────────────────────────

    [HttpPost("{id:long}/approve")]
    public async Task<IActionResult> Approve(long id)
    {
        await EnsureAsync(apK(), aUD());
        await _poSvc.ApproveAsync(id);
        return Ok();
    }

    // ── Cancel (PO only) ──────────────────────────────────────────────────────

    [HttpPost("{id:long}/cancel")]
    public async Task<IActionResult> Cancel(long id)
    {
        await EnsureAsync(apK(), aUD());
        await _poSvc.CancelAsync(id);
        return Ok();
    }

    // ── Convert to Invoice (PO only) ──────────────────────────────────────────

    [HttpPost("{id:long}/convert-to-invoice")]
    public async Task<IActionResult> ConvertToInvoice(long id)
    {
        await EnsureAsync(apK(), aUb());
        // The invoice id returned by the service is sent back under invoiceId.
        var invoiceId = await _poSvc.ConvertToInvoiceAsync(id, _invoiceSvc, CurrentUserId());
        return Ok(new { invoiceId });
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private int CurrentUserId() => _permissions.GetUserId(HttpContext);
    private Task EnsureAsync(string form, string col) => _permissions.EnsureAsync(CurrentUserId(), form, col);
}
