/*
 * Exposes HTTP endpoints for searching, reading and creating purchase and sales invoices and their
 * returns, plus lookups for return sources, batch suggestions and invoice-related settings. Each
 * action first runs a permission check through PermissionService for a named form and column, then
 * delegates to InvoiceService, InventoryCostingService or InvoiceReturnLinkService. Create actions
 * also fetch an accounting context for the current user before saving. Cost figures are zeroed in
 * responses when the user lacks the ShowPurchasePrice column on the relevant form.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Invoices;

/// API for purchase / sales invoices and their returns (permission-filtered).
[ApiController]
[Route("api/invoices")]
[RequireFeature("Invoices")]
public sealed class InvoicesController : ControllerBase
{
    private readonly InvoiceService invoiceService;
    private readonly InventoryCostingService costingService;
    private readonly PermissionService _permissions;
    private readonly AccountingDefaultsService _accounting;
    private readonly InvoiceReturnLinkService _returnLinks;
    /// <summary>
    /// Form names passed to the permission service; each endpoint group is gated by one of these.
    /// </summary>
    private const string PurchaseForm = "FrmPurchaseInvoice";
    private const string SalesForm = "FrmSalesInvoice";
    private const string ReviewForm = "FrmInvoiceReview";
    private const string PurchaseReturnForm = "FrmPurchaseReturn";
    private const string SaleReturnForm = "FrmSaleReturn";

    public InvoicesController(
        InvoiceService invoiceService,
        InventoryCostingService costingService,
        PermissionService permissions,
        AccountingDefaultsService accountingDefaults,
        InvoiceReturnLinkService returnLinks)
    {
        this.invoiceService = invoiceService;
        this.costingService = costingService;
        _permissions = permissions;
        _accounting = accountingDefaults;
        _returnLinks = returnLinks;
    }

    /// <summary>
    /// Defaults to the purchase form when no form is given in the query.
    /// </summary>
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions(
        [FromQuery] string form = PurchaseForm)
    {
        var permissions = await _permissions.GetPermissionsAsync(CurrentUserId(), form);
        return Ok(permissions);
    }

    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] int? invoiceType,
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int? accId,
        [FromQuery] int? storeId,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30,
        [FromQuery] int? saleMode = null,
        [FromQuery] bool excludeDrafts = false,
        [FromQuery] int? userId = null)
    {
        // Searching is gated by the review form's View column, whatever invoice type is requested.
        await EnsureAsync(ReviewForm, PermissionColumns.View);

        // The raw integer is cast straight to the enum, so the numeric values of InvoiceType are
        // part of the API contract.
        InvoiceType? type = invoiceType.HasValue ? (InvoiceType)invoiceType.Value : null;
        var (items, total) = await invoiceService.SearchAsync(
            type, from, to, accId, storeId, q, page, pageSize, saleMode,
            excludeDrafts, userId);
        // Echoes page and pageSize back beside the total so the client can compute paging.
        return Ok(new { items, total, page, pageSize });
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        await EnsureAsync(ReviewForm, PermissionColumns.View);

        var details = await invoiceService.GetDetailsAsync(id);
        if (details is null)
            return NotFound(new { message = "فاکتور یافت نشد." });

        // The price check is a second lookup after the View check; without ShowPurchasePrice the
        // details are still returned but with costs blanked.
        if (!await _permissions.HasPermissionAsync(CurrentUserId(), ReviewForm, PermissionColumns.ShowPurchasePrice))
        {
            // Record `with` expressions build new copies, so the object returned by the service is
            // not modified; a null Batches list stays null through the `?.`.
            details = details with
            {
                Lines = details.Lines.Select(l => l with
                {
                    Cost = 0,
                    TotalCost = 0,
                    Batches = l.Batches?.Select(b => b with { UnitCost = 0m, TotalCost = 0m }).ToList(),
                }).ToList(),
            };
        }

        return Ok(details);
    }

    [HttpPost("purchase")]
    public async Task<IActionResult> CreatePurchaseInvoice(
        [FromBody] SaveInvoiceRequest request)
    {
        await EnsureAsync(PurchaseForm, PermissionColumns.Insert);

        // The route and the body both carry the type; a mismatch is rejected here before any save
        // or accounting lookup runs.
        if (request.InvoiceType != InvoiceType.Purchase)
        {
            return BadRequest(new
            {
                message = "Invoice type must be purchase (0) for this endpoint.",
            });
        }

        // The accounting context is awaited while the arguments are evaluated, so it is loaded
        // before the save call starts.
        var result = await invoiceService.SavePurchaseInvoiceAsync(
            request, CurrentUserId(), PurchaseForm,
            await _accounting.GetContextAsync(CurrentUserId(), AccountingDocKind.PurchaseInvoice));
        return Created($"/api/invoices/{result.InvoiceID}", result);
    }

    [HttpPost("sales")]
    public async Task<IActionResult> CreateSalesInvoice(
        [FromBody] SaveInvoiceRequest request)
    {
        await EnsureAsync(SalesForm, PermissionColumns.Insert);

        if (request.InvoiceType != InvoiceType.Sale)
        {
            return BadRequest(new
            {
                message = "Invoice type must be Sale (1) for this endpoint.",
            });
        }

        var result = await invoiceService.SaveSaleInvoiceAsync(
            request, CurrentUserId(), SalesForm,
            await _accounting.GetContextAsync(CurrentUserId(), AccountingDocKind.SalesInvoice));
        return Created($"/api/invoices/{result.InvoiceID}", result);
    }

    [HttpPost("purchase-return")]
    public async Task<IActionResult> CreatePurchaseReturn(
        [FromBody] SaveInvoiceRequest request)
    {
        await EnsureAsync(PurchaseReturnForm, PermissionColumns.Insert);

        if (request.InvoiceType != InvoiceType.PurchaseReturn)
            return BadRequest(new { message = "Invoice type must be PurchaseReturn (6)." });

        // Purchase returns reuse the purchase-invoice accounting kind rather than a separate
        // return kind.
        var result = await invoiceService.SavePurchaseReturnAsync(
            request, CurrentUserId(), PurchaseReturnForm,
            await _accounting.GetContextAsync(CurrentUserId(), AccountingDocKind.PurchaseInvoice));
        return Created($"/api/invoices/{result.InvoiceID}", result);
    }

    [HttpPost("sales-return")]
    public async Task<IActionResult> CreateSalesReturn(
        [FromBody] SaveInvoiceRequest request)
    {
        await EnsureAsync(SaleReturnForm, PermissionColumns.Insert);

        if (request.InvoiceType != InvoiceType.SaleReturn)
            return BadRequest(new { message = "Invoice type must be SaleReturn (7)." });

        var result = await invoiceService.SaveSaleReturnAsync(
            request, CurrentUserId(), SaleReturnForm,
            await _accounting.GetContextAsync(CurrentUserId(), AccountingDocKind.SalesInvoice));
        return Created($"/api/invoices/{result.InvoiceID}", result);
    }

    /// Phase 2: maps return kind to type + form.
    private static (InvoiceType type, string form)? ReturnKind(string? kind)
    {
        // Accepts both short and long spellings, so "sale" and "sales-return" both give
        // (SaleReturn, SaleReturnForm); any other value, including null, gives null and the
        // callers answer 400.
        if (kind == "sale" || kind == "sales-return")
            return (InvoiceType.SaleReturn, SaleReturnForm);
        if (kind == "purchase" || kind == "purchase-return")
            return (InvoiceType.PurchaseReturn, PurchaseReturnForm);
        return null;
    }

    [HttpGet("return-sources")]
    public async Task<IActionResult> GetReturnSources(
        [FromQuery] string? kind, [FromQuery] int accId, [FromQuery] string? q)
    {
        // Order matters: the kind is validated first because it chooses which form's Insert
        // permission is checked.
        var rk = ReturnKind(kind);
        if (rk is null) return BadRequest(new { message = "kind must be 'purchase' or 'sale'." });
        await EnsureAsync(rk.Value.form, PermissionColumns.Insert);
        // A non-positive account id returns an empty list after the permission check instead of
        // querying the link service.
        if (accId <= 0) return Ok(Array.Empty<ReturnSourceInvoice>());

        var list = await _returnLinks.GetSourcesAsync(rk.Value.type, accId, q);
        return Ok(list);
    }

    [HttpGet("{id:int}/returnable")]
    public async Task<IActionResult> GetReturnable(int id, [FromQuery] string? kind)
    {
        // Same kind validation and form choice as in GetReturnSources; permission is Insert
        // because these lookups feed return creation.
        var rk = ReturnKind(kind);
        if (rk is null) return BadRequest(new { message = "kind must be 'purchase' or 'sale'." });
        await EnsureAsync(rk.Value.form, PermissionColumns.Insert);

        var r = await _returnLinks.GetReturnableAsync(id, rk.Value.type);
        // A null result from the link service is reported as 404 with the not-found message.
        return r is null ? NotFound(new { message = "فاکتور یافت نشد." }) : Ok(r);
    }

    [HttpGet("batch-suggestions")]
    public async Task<IActionResult> GetBatchSuggestions(
        [FromQuery] int itemUnitID,
        [FromQuery] int storeID,
        [FromQuery] decimal qty = 0m)
    {
        // Batch suggestions are gated by the sales form even though they come from the costing
        // service.
        await EnsureAsync(SalesForm, PermissionColumns.View);
        // qty defaults to 0 when the query omits it and is passed through unchanged.
        var suggestions = await costingService.GetFefoSuggestionsForApiAsync(itemUnitID, storeID, qty);

        // Mirrors GetById, but checks ShowPurchasePrice on the sales form and only UnitCost is
        // cleared on each suggestion.
        if (!await _permissions.HasPermissionAsync(CurrentUserId(), SalesForm, PermissionColumns.ShowPurchasePrice))
        {
            suggestions = suggestions.Select(s => s with { UnitCost = 0m }).ToList();
        }

        return Ok(suggestions);
    }

    /// <summary>
    /// Returns the inventory-related settings that affect how the invoice
    /// forms render and behave.
    /// </summary>
    [HttpGet("inventory-settings")]
    public async Task<IActionResult> GetInventorySettingsForInvoices()
    {
        // Settings are readable by anyone with View on the sales form.
        await EnsureAsync(SalesForm, PermissionColumns.View);
        var relevantSettings = await invoiceService.GetInvoiceRelevantSettingsAsync();
        return Ok(relevantSettings);
    }

    /// <summary>
    /// Resolves the user id from the current HttpContext on every call; several actions call it
    /// more than once per request.
    /// </summary>
    private int CurrentUserId() => _permissions.GetUserId(HttpContext);

    /// <summary>
    /// Central helper so every action checks permissions for the current user in the same way;
    /// callers await it before doing any work.
    /// </summary>
    private Task EnsureAsync(string formName, string column) =>
        _permissions.EnsureAsync(CurrentUserId(), formName, column);
}
