/*
 * Serves read-only invoice reports under api/reports/invoices: sales and purchase listings,
 * per-item summaries, and customer and supplier aging. Each report action checks View on the
 * single form FrmInvoiceReports for the caller from CurrentUserId. It then builds an
 * InvoiceReportFilter from the query, or takes an as-of date, and returns the service's rows as
 * they come. The permissions action returns the caller's permission set on that form with no View
 * check, so a client can learn its rights before requesting any report.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Invoices;

/// <summary>
/// This controller is gated by the Inventory feature attribute, not by Invoices.
/// </summary>
[ApiController]
[Route("api/reports/invoices")]
[RequireFeature("Inventory")]
public sealed class InvoiceReportsController : ControllerBase
{
    private readonly InvoiceReportsService reportsSvc;
    private readonly PermissionService permissions;
    /// <summary>
    /// One form name governs all six reports here, so View on it opens every one of them.
    /// </summary>
    private const string FormName = "FrmInvoiceReports";

    public InvoiceReportsController(
        InvoiceReportsService reportsSvc,
        PermissionService permissions)
    {
        this.reportsSvc = reportsSvc;
        this.permissions = permissions;
    }

    // ─── PERMISSIONS ─────────────────────────────────────────────
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var set = await permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        return Ok(set);
    }

    // ───────────────────────────────────────────────────────────
    // LAPORAN PENJUALAN
    // ───────────────────────────────────────────────────────────

    [HttpGet("sales")]
    public async Task<IActionResult> GetSales(
        [FromQuery] DateTime from,
        [FromQuery] DateTime to,
        [FromQuery] int? accId = null,
        [FromQuery] int? storeId = null,
        [FromQuery] int? payType = null)
    {
        // RBAC
        await permissions.EnsureAsync(CurrentUserId(), FormName, "View");

        // from and to bind as non-nullable DateTime. The account, store and payment type stay null
        // when omitted and reach the filter as null.
        var filter = new InvoiceReportFilter(from, to, accId, storeId, payType);
        var rows = await reportsSvc.GetSalesReportAsync(filter);
        return Ok(rows);
    }

    // ───────────────────────────────────────────────────────────
    // LAPORAN PEMBELIAN
    // ───────────────────────────────────────────────────────────

    [HttpGet("purchases")]
    public async Task<IActionResult> GetPurchases(
        [FromQuery] DateTime from,
        [FromQuery] DateTime to,
        [FromQuery] int? accId = null,
        [FromQuery] int? storeId = null,
        [FromQuery] int? payType = null)
    {
        await permissions.EnsureAsync(CurrentUserId(), FormName, "View");

        var filter = new InvoiceReportFilter(from, to, accId, storeId, payType);
        var rows = await reportsSvc.GetPurchaseReportAsync(filter);
        return Ok(rows);
    }

    // ───────────────────────────────────────────────────────────
    // PENJUALAN PER BARANG (rekap per item)
    // ───────────────────────────────────────────────────────────

    [HttpGet("sales-by-item")]
    public async Task<IActionResult> GetSalesByItem(
        [FromQuery] DateTime from,
        [FromQuery] DateTime to,
        [FromQuery] int? accId = null,
        [FromQuery] int? storeId = null)
    {
        await permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        // Per-item reports pass null for the payment type, because these actions take no payType
        // parameter.
        var filter = new InvoiceReportFilter(from, to, accId, storeId, null);
        var rows = await reportsSvc.GetSalesByItemAsync(filter);
        return Ok(rows);
    }

    // ───────────────────────────────────────────────────────────
    // PEMBELIAN PER BARANG (rekap per item)
    // ───────────────────────────────────────────────────────────

    [HttpGet("purchases-by-item")]
    public async Task<IActionResult> GetPurchasesByItem(
        [FromQuery] DateTime from,
        [FromQuery] DateTime to,
        [FromQuery] int? accId = null,
        [FromQuery] int? storeId = null)
    {
        await permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        var filter = new InvoiceReportFilter(from, to, accId, storeId, null);
        var rows = await reportsSvc.GetPurchasesByItemAsync(filter);
        return Ok(rows);
    }

    // ───────────────────────────────────────────────────────────
    // AGING PIUTANG/HUTANG
    // ───────────────────────────────────────────────────────────

    [HttpGet("customer-aging")]
    public async Task<IActionResult> GetCustomerAging(
        [FromQuery] DateTime? asOf = null)
    {
        await permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        // Without asOf, the date is DateTime.Today, the server's local date at midnight. For
        // example, a call at 15:30 uses that same date at 00:00:00.
        var rows = await reportsSvc.GetCustomerAgingAsync(asOf ?? DateTime.Today);
        return Ok(rows);
    }

    [HttpGet("supplier-aging")]
    public async Task<IActionResult> GetSupplierAging(
        [FromQuery] DateTime? asOf = null)
    {
        await permissions.EnsureAsync(CurrentUserId(), FormName, "View");
        // The supplier report uses the same as-of default as customer aging.
        var rows = await reportsSvc.GetSupplierAgingAsync(asOf ?? DateTime.Today);
        return Ok(rows);
    }

    /// <summary>
    /// The id comes from PermissionService.GetUserId on the current HttpContext and is fetched
    /// again for each check.
    /// </summary>
    private int CurrentUserId() => permissions.GetUserId(HttpContext);
}
