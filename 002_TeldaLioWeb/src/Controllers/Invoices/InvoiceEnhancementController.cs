/*
 * Serves add-on data for existing invoices under api/invoices, plus draft saving and quotation
 * conversion. Every action first runs a permission check for the caller, resolved by Uid(), and
 * only then calls InvoiceEnhancementService, or InvoiceVoidService for voids. Reads check a fixed
 * form name. Writes to an existing invoice's extras go through EnsureCanWriteExtrasAsync, which
 * loads the invoice owner to choose between the sales and the purchase form. A void is written to
 * the audit log after the void service returns.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Invoices;

[ApiController]
[Route("api/invoices")]
[RequireFeature("Invoices")]
public sealed class InvoiceEnhancementController : ControllerBase
{
    /// <summary>
    /// Picklist-style reads accept View on any one of these five screens, so a user who holds only
    /// the purchase screen or a report screen can still load them.
    /// </summary>
    private static readonly string[] InvoiceScreens =
    {
        "FrmSalesInvoice","FrmPurchaseInvoice","FrmSalesInvoiceList","FrmInvoiceList",
        "FrmSalesPurchaseReport"
    };
    private const string SalesForm = "FrmSalesInvoice";
    private const string PurchForm = "FrmPurchaseInvoice";
    /// <summary>
    /// Voiding is gated by its own form name rather than by the sales or purchase form.
    /// </summary>
    private const string VoidForm = "FrmInvoiceVoid";

    private InvoiceEnhancementService svc;
    private InvoiceVoidService voidService;
    private PermissionService permissions;
    private Services.Settings.AuditLogService auditLog;

    public InvoiceEnhancementController(InvoiceEnhancementService svc, InvoiceVoidService voidService, PermissionService permissions, Services.Settings.AuditLogService auditLog)
    {
        this.svc = svc;
        this.voidService = voidService;
        this.permissions = permissions;
        this.auditLog = auditLog;
    }

    /// <summary>
    /// Resolves the caller from the current request on every call, so an action that checks
    /// permissions and then calls a service calls this twice.
    /// </summary>
    private int Uid() => permissions.GetUserId(HttpContext);

    /// <summary>
    /// Endpoint tulis extras butuh hak di form faktur induknya (Sales/Purchase):
    /// IsAssociated, atau pembuat faktur dengan hak InsFlag.
    /// </summary>
    private async Task EnsureCanWriteExtrasAsync(int invoiceId)
    {
        // A missing invoice stops here with InvalidOperationException before any permission
        // lookup. InvoiceType 1 or 3 selects FrmPurchaseInvoice, and any other value, for example
        // 0, selects FrmSalesInvoice.
        var owner = await svc.GetOwnerAsync(invoiceId)
            ?? throw new InvalidOperationException("Invoice tidak ditemukan.");
        string form = owner.InvoiceType == 1 || owner.InvoiceType == 3 ? PurchForm : SalesForm;
        int userId = Uid();
        // Access is granted in one of two ways: IsAssociated on the chosen form, or being the
        // invoice's creator (AddUserId equals the caller) with InsFlag on that same form. A null
        // AddUserId rules out the second way.
        if (await permissions.HasPermissionAsync(userId, form, "IsAssociated")) return;

        // Fallback: pembuat faktur boleh tulis kalau punya perm tulis di feature ini.
        if (owner.AddUserId.HasValue && owner.AddUserId.Value == userId
            && await permissions.HasPermissionAsync(userId, form, "InsFlag"))
            return;

        // Cek IsAssociated lagi supaya pesan penolakan standar yang keluar.
        await permissions.EnsureAsync(userId, form, "IsAssociated");
    }

    // ===========================================================
    // PAYMENT METHODS (picklist poin 1)
    // ===========================================================
    [HttpGet("payment-methods")]
    public async Task<IActionResult> GetPaymentMethods()
    {
        await permissions.EnsureAnyAsync(Uid(), "View", InvoiceScreens);
        var list = await svc.GetPaymentMethodsAsync();
        return Ok(list);
    }

    // ===========================================================
    // ACCOUNT PANEL (poin 2)
    // ===========================================================
    [HttpGet("account-panel/{id:int}")]
    public async Task<IActionResult> GetAccountPanel(int id)
    {
        // Account panel bisa dibuka dari form penjualan atau pembelian (saat pilih akun).
        await permissions.EnsureAnyAsync(Uid(), "View", InvoiceScreens);
        var panel = await svc.GetAccountPanelAsync(id);
        // A null panel becomes a 404 with an error body. Otherwise the panel is returned as is.
        return panel is null ? NotFound(new { error = "Akun tidak ditemukan." }) : Ok(panel);
    }

    // ===========================================================
    // PROFIT (poin 5) — hanya relevan di penjualan.
    // Data laba sensitif: butuh hak View dan hak tambahan di FrmSalesInvoice.
    // ===========================================================
    [HttpGet("{id:int}/profit")]
    public async Task<IActionResult> GetProfit(int id)
    {
        // Both checks target the sales form and run in order, View first and then IsAssociated. A
        // null result from the service becomes a 404.
        await permissions.EnsureAsync(Uid(), SalesForm, "View");
        await permissions.EnsureAsync(Uid(), SalesForm, "IsAssociated");
        var profit = await svc.GetProfitAsync(id);
        return profit is null ? NotFound(new { error = "Faktur tidak ketemu atau bukan penjualan." }) : Ok(profit);
    }

    // ===========================================================
    // VOID INVOICE (poin 6)
    // ===========================================================
    [HttpPost("{id:int}/void")]
    public async Task<IActionResult> VoidInvoice(int id, [FromBody] VoidInvoiceRequest req)
    {
        await permissions.EnsureAsync(Uid(), VoidForm, "Process");
        // The void runs before the audit entry, so the entry is written only once VoidAsync
        // returns. It is filed under the sales form name with level HIGH, and the reason goes in
        // both as data and inside the message text.
        var result = await voidService.VoidAsync(id, req.Reason, Uid());
        await auditLog.SafeLogAsync("VOID", SalesForm, id.ToString(), null, null, new { reason = req.Reason }, "HIGH",
            $"Invoice id={id} di-void. Alasan: {req.Reason}");
        return Ok(new
        {
            success = true,
            invoiceCode = result.InvoiceCode,
            reverseEntryCode = result.ReverseEntryCode,
            reversedStockLines = result.ReversedStockLines,
            message = result.Message
        });
    }

    // ===========================================================
    // CONVERT QUOTATION (poin 7)
    // ===========================================================
    [HttpPost("{id:int}/convert-quotation")]
    public async Task<IActionResult> ConvertQuotation(int id)
    {
        // Needs InsFlag on the sales form. The response carries only the id of the invoice created
        // from the quotation.
        await permissions.EnsureAsync(Uid(), SalesForm, "InsFlag");
        int newId = await svc.ConvertQuotationToSaleAsync(id, Uid());
        return Ok(new { newInvoiceId = newId });
    }

    // ===========================================================
    // PURCHASE COSTS (poin 8) — biaya tambahan dialokasikan ke pembelian
    // ===========================================================
    [HttpGet("{id:int}/purchase-costs")]
    public async Task<IActionResult> GetPurchaseCosts(int id)
    {
        await permissions.EnsureAsync(Uid(), PurchForm, "View");
        var list = await svc.GetPurchaseCostsAsync(id);
        return Ok(list);
    }

    [HttpPost("{id:int}/purchase-costs")]
    public async Task<IActionResult> SavePurchaseCosts(int id, [FromBody] List<SavePurchaseCostRequest> costs)
    {
        // Write rights follow the invoice's own type, so this one check covers sales and purchase
        // invoices alike. The cost list is passed to the service as received.
        await EnsureCanWriteExtrasAsync(id);
        await svc.SavePurchaseCostsAsync(id, costs);
        return Ok(new { success = true });
    }

    // ===========================================================
    // INSTALLMENTS (poin 9) — cicilan/termin faktur
    // ===========================================================
    [HttpGet("{id:int}/installments")]
    public async Task<IActionResult> GetInstallments(int id)
    {
        // Reading installments checks View on the sales form whatever the invoice type, while
        // saving them derives the form from the invoice through EnsureCanWriteExtrasAsync.
        await permissions.EnsureAsync(Uid(), SalesForm, "View");
        var list = await svc.GetInstallmentsAsync(id);
        return Ok(list);
    }

    [HttpPost("{id:int}/installments")]
    public async Task<IActionResult> SaveInstallments(int id, [FromBody] List<SaveInstallmentRequest> installments)
    {
        // Uses the same owner-based check as the purchase-cost write, so a purchase invoice's
        // installments are governed by the purchase form.
        await EnsureCanWriteExtrasAsync(id);
        await svc.SaveInstallmentsAsync(id, installments);
        return Ok(new { success = true });
    }

    // ===========================================================
    // PAYMENT SPLITS (poin 10) — campuran hutang/tunai
    // ===========================================================
    [HttpPost("{id:int}/payment-splits")]
    public async Task<IActionResult> SavePaymentSplits(int id, [FromBody] List<SavePaymentSplitRequest> splits)
    {
        // Splits are written only after the owner-based check passes. No read route for them is
        // exposed here.
        await EnsureCanWriteExtrasAsync(id);
        await svc.SavePaymentSplitsAsync(id, splits);
        return Ok(new { success = true });
    }

    // ===========================================================
    // UPDATE EXTRAS PENJUALAN (PAYMENT / ORDERSTATE / HPP)
    // ===========================================================
    [HttpPost("{id:int}/update-extras")]
    public async Task<IActionResult> UpdateExtras(int id, [FromBody] UpdateInvoiceExtrasRequest req)
    {
        // The extras request goes to the service whole after the owner-based check.
        await EnsureCanWriteExtrasAsync(id);
        await svc.UpdateInvoiceExtrasAsync(id, req);
        return Ok(new { success = true });
    }

    // ===========================================================
    // SAVE DRAFT (poin 11) — simpan tanpa posting
    // ===========================================================
    [HttpPost("draft")]
    public async Task<IActionResult> SaveDraft([FromBody] SaveDraftInvoiceRequest req)
    {
        // Only InvoiceType 1 maps to the purchase form here, and any other value, 3 included,
        // needs InsFlag on the sales form. The response is 201 with Location /api/invoices/{id}
        // and a body holding the new id and code.
        string form = req.InvoiceType == 1 ? PurchForm : SalesForm;
        await permissions.EnsureAsync(Uid(), form, "InsFlag");
        var (id, code) = await svc.SaveDraftInvoiceAsync(req, Uid());
        return Created($"/api/invoices/{id}", new { id, code });
    }
}
