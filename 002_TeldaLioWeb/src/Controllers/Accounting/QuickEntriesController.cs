/*
 * Handles quick receipt and payment entries, with the route segment {kind} choosing which one.
 * Every action first calls EnsureAsync, which turns the route value into a service key, an account
 * id and a permission form, then checks the required column on that form. Create and update also
 * load the user's general accounting context and pass it to QuickEntryService with the resolved
 * key and account id. Create, update and cancel then write an ACCOUNTING audit entry.
 */
using TeldaLio.Web.Constants;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;
using TeldaLio.Web.Services.Settings;

namespace TeldaLio.Web.Controllers.Accounting;

/// <summary>
/// عملیات سریع مالی: دریافت و پرداخت وجه
/// مسیر پایه: api/accounting/quick/{kind}
/// </summary>
[ApiController, Route("api/accounting/quick/{kind}"), RequireFeature(FeatureNames.GeneralVouchers)]
public sealed class QuickEntriesController : ControllerBase
{
    private readonly QuickEntryService _quick;
    private readonly PermissionService _permissions;
    private readonly AccountingDefaultsService _accountingDefaults;
    private readonly AuditLogService _auditLog;

    public QuickEntriesController(
        QuickEntryService quick,
        PermissionService permissions,
        AccountingDefaultsService accountingDefaults,
        AuditLogService auditLog)
    { _quick = quick; _permissions = permissions; _accountingDefaults = accountingDefaults; _auditLog = auditLog; }

    private int Uid() => _permissions.GetUserId(HttpContext);

    /// <summary>
    /// The route is resolved before the permission check because the form to check comes from that
    /// resolution. Callers then use Key and AccountId instead of the raw route text.
    /// </summary>
    private async Task<(string Key, int AccountId, string Form)> EnsureAsync(string route, string column)
    {
        (string Key, int AccountId, string Form) r = QuickEntryService.Resolve(route);
        await _permissions.EnsureAsync(Uid(), r.Form, column);
        return r;
    }

    /// <summary>
    /// Always asks for the General document kind, so receipts and payments share one defaults
    /// context per user.
    /// </summary>
    private Task<UserAccountingContext> ContextAsync()
        => _accountingDefaults.GetContextAsync(Uid(), AccountingDocKind.General);

    /// <summary>داده‌های اولیه فرم دریافت/پرداخت</summary>
    [HttpGet("setup")]
    public async Task<IActionResult> Setup(string kind)
    {
        var r = await EnsureAsync(kind, PermissionCols.CanView);
        // The user id is read once here and reused for the lookups and permission calls below.
        var uid = Uid();
        var ctx = await ContextAsync();
        return Ok(new
        {
            types = await _quick.GetTypesAsync(r.Key, false),
            lookups = await _quick.GetLookupsAsync(uid),
            canChangeCashAccount = ctx.CanChangeCashAccount,
            canChangeCostCenter = ctx.CanChangeCostCenter,
            accountingContext = ctx,
            permissions = await _permissions.GetPermissionsAsync(uid, r.Form)
        });
    }

    /// <summary>جستجوی عملیات ثبت شده با فیلتر و صفحه‌بندی</summary>
    [HttpGet("entries")]
    public async Task<IActionResult> Search(string kind,
        [FromQuery] DateTime? from, [FromQuery] DateTime? to,
        [FromQuery] int? typeId, [FromQuery] int? userId, [FromQuery] int? cashBoxId,
        [FromQuery] string? q, [FromQuery] bool includeCancelled = false,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 50)
    {
        var r = await EnsureAsync(kind, PermissionCols.CanView);
        // Paging defaults to page 1 with 50 rows, and cancelled entries are left out unless
        // includeCancelled is set. These values are forwarded without range checks.
        var result = await _quick.SearchAsync(r.Key, from, to, typeId, userId, cashBoxId, q, includeCancelled, page, pageSize);
        return Ok(result);
    }

    /// <summary>ثبت عملیات جدید</summary>
    [HttpPost("entries")]
    public async Task<IActionResult> Create(string kind, [FromBody] QuickEntryService.SaveEntryRequest req)
    {
        var r = await EnsureAsync(kind, PermissionCols.CanAdd);
        // The context is fetched only after the add permission check succeeds, so a refused user
        // never triggers that lookup.
        var id = await _quick.CreateAsync(r.Key, r.AccountId, req, Uid(), await ContextAsync());
        await _auditLog.SafeLogAsync(
            "QUICK_ENTRY." + r.Key,
            "CREATE",
            id.ToString(),
            oldValues: null,
            newValues: req,
            severity: "ACCOUNTING",
            notes: $"ثبت عملیات مالی {id}");
        // Only the receipt key gets the receipt message. Any other resolved key gets the payment
        // text.
        return Ok(new { headerId = id, message = r.Key == QuickEntryService.ReceiptKind ? "دریافت وجه با موفقیت ثبت شد" : "پرداخت وجه با موفقیت ثبت شد" });
    }

    /// <summary>ویرایش یک عملیات</summary>
    [HttpPut("entries/{id:int}")]
    public async Task<IActionResult> Update(string kind, int id, [FromBody] QuickEntryService.SaveEntryRequest req)
    {
        var r = await EnsureAsync(kind, PermissionCols.CanEdit);
        // The service returns nothing here, so the response echoes the route id as headerId.
        await _quick.UpdateAsync(r.Key, r.AccountId, id, req, Uid(), await ContextAsync());
        await _auditLog.SafeLogAsync(
            "QUICK_ENTRY." + r.Key,
            "UPDATE",
            id.ToString(),
            oldValues: null,
            newValues: req,
            severity: "ACCOUNTING",
            notes: $"ویرایش جرئات عملیات مالی {id}");
        return Ok(new { headerId = id, message = "سند با موفقیت ویرایش شد" });
    }

    /// <summary>ابطال یک عملیات</summary>
    [HttpPost("entries/{id:int}/cancel")]
    public async Task<IActionResult> Cancel(string kind, int id, [FromBody] CancelRequest req)
    {
        // Cancelling needs the CanCancel column and sends only the reason text. The same reason is
        // appended to the audit note.
        var r = await EnsureAsync(kind, PermissionCols.CanCancel);
        await _quick.CancelAsync(r.Key, id, Uid(), req.Reason);
        await _auditLog.SafeLogAsync(
            "QUICK_ENTRY." + r.Key,
            "CANCEL",
            id.ToString(),
            severity: "ACCOUNTING",
            notes: "ابطال عملیات مالی با ثبت سند معکوس. علت: " + req.Reason);
        return Ok(new { message = "سند ابطال و سند معکوس ثبت شد" });
    }

    /// <summary>لیست نوع‌های دریافت یا پرداخت</summary>
    [HttpGet("types")]
    public async Task<IActionResult> GetTypes(string kind)
    {
        var r = await EnsureAsync(kind, PermissionCols.CanView);
        // Passes true where Setup passes false for the same call.
        return Ok(await _quick.GetTypesAsync(r.Key, true));
    }

    /// <summary>ثبت یا ویرایش یک نوع سند</summary>
    [HttpPost("types")]
    public async Task<IActionResult> SaveType(string kind, [FromBody] QuickEntryService.SaveTypeRequest req)
    {
        var r = await EnsureAsync(kind, PermissionCols.CanEdit);
        var id = await _quick.SaveTypeAsync(r.Key, req);
        return Ok(new { typeId = id, message = "نوع سند با موفقیت ذخیره شد" });
    }

    /// <summary>جستجوی حساب‌ها برای نوع‌های دریافت/پرداخت</summary>
    [HttpGet("accounts")]
    public async Task<IActionResult> Accounts(string kind, [FromQuery] string? q)
    {
        // Account search is guarded by CanEdit rather than CanView, the same column SaveType
        // requires.
        var r = await EnsureAsync(kind, PermissionCols.CanEdit);
        return Ok(await _quick.SearchAccountsAsync(r.Key, q));
    }

    /// <summary>
    /// Carries only the cancellation reason, which goes to both the service and the audit note.
    /// </summary>
    public sealed record CancelRequest(string Reason);
}
