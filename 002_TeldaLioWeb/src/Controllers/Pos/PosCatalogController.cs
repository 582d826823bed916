using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Pos;

/// <summary>
/// v1.9.10 (BC3 / PS12) — كتالوج البيع POS: سياق الشاشة + بحث/فلترة + تسعير
/// + دعم الباركود + «عملاء POS» + رأس الفاتورة الحراري — بقراءة فقط خلف استيثاق الجلسة
/// وصلاحية عرض شاشة بيع الفاتورة POS (FrmInvoicePos). v1.9.13: pageSize عند غيابه ≤ 0 = «الكل».
/// </summary>
[ApiController]
[Route("api/pos/catalog")]
[RequireFeature("FullCommercial")]  // كتالوج البيع POS — تجاري كامل فقط
public sealed class PosCatalogController : ControllerBase
{
    private readonly PosCatalogService _catalog;
    private readonly QuickAccountService _quickAccounts;
    private readonly PermissionService _permissions;
    private const string FormName = "FrmInvoicePos";

    public PosCatalogController(PosCatalogService catalog, QuickAccountService quickAccounts,
        PermissionService permissions)
    {
        _catalog = catalog;
        _quickAccounts = quickAccounts;
        _permissions = permissions;
    }

    private int Uid() => _permissions.GetUserId(HttpContext);

    /// <summary>v1.9.11 (PS10) — رؤية التكلفة.</summary>
    private async Task<bool> CanViewCostAsync() =>
        await _permissions.HasPermissionAsync(Uid(), FormName, PermissionService.Roles.ModifyAll);

    /// <summary>v1.9.9 — سياق الشاشة.</summary>
    [HttpGet("context")]
    public async Task<IActionResult> Context()
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionService.Roles.Entry);
        var data = await _catalog.GetContextAsync();
        return Ok(data);
    }

    /// <summary>v1.9.10 — بحث/فلترة/تسعير.</summary>
    [HttpGet("search")]
    public async Task<IActionResult> Search(
        [FromQuery] string? q,
        [FromQuery] int? categoryId,
        [FromQuery] int storeId = 0,
        [FromQuery] int priceTier = 0,
        [FromQuery] int page = 1,
        [FromQuery] int? pageSize = null)
    {
        // Entry permission is enforced first; cost visibility only decides which fields the
        // service fills in, never whether the search runs.
        await _permissions.EnsureAsync(Uid(), FormName, PermissionService.Roles.Entry);
        var data = await _catalog.SearchAsync(q, categoryId, storeId, priceTier, page, pageSize,
            await CanViewCostAsync());
        return Ok(data);
    }

    /// <summary>v1.9.10 — رأس فاتورة POS.</summary>
    [HttpGet("receipt-header")]
    public async Task<IActionResult> ReceiptHeader()
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionService.Roles.Entry);
        var data = await _catalog.GetReceiptHeaderAsync();
        return Ok(data);
    }

    /// <summary>v1.9.10 — عملاء فاتورة POS بالاسم الثابت «عملاء POS» حصراً.</summary>
    [HttpGet("customers")]
    public async Task<IActionResult> Customers([FromQuery] string? q)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionService.Roles.Entry);
        // Only accounts under the fixed name "عملاء POS" are listed; q narrows within that group
        // and cannot reach other account groups.
        var data = await _quickAccounts.ListAsync("عملاء POS", q);
        return Ok(data);
    }

    /// <summary>v1.9.11 (PS12) — بحث بالباركود الدقيق.</summary>
    /// <returns>الصنف البطاقي أو 404 عند العدم.</returns>
    [HttpGet("lookup")]
    public async Task<IActionResult> Lookup(
        [FromQuery] string code,
        [FromQuery] int storeId = 0,
        [FromQuery] int priceTier = 0)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionService.Roles.Entry);
        var item = await _catalog.LookupAsync(code, storeId, priceTier, await CanViewCostAsync());
        // A miss returns 404 with the scanned code echoed in the message, so the client can show
        // which barcode failed.
        return item != null ? Ok(item) : NotFound(new { message = $"لم تجد الصنف التالي {code}.." });
    }
}
