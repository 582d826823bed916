/*
 * Exposes the student receipt module over HTTP under api/finance/receipts, behind the
 * StudentReceipts feature. Each action first awaits a permission check against the FrmReceipts
 * form through EnsureAsync. It then hands reading, issuing, editing or voiding to
 * ReceiptVoucherService. Issuing and editing fetch an accounting context for the current user from
 * AccountingDefaultsService. Single creates, edits and voids then mark the dashboard cache stale.
 * Editing a receipt also needs the Edit right on a separate edit form, and the permissions
 * endpoint reports that same two-part rule to clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// ماژولِ رسیدهای دریافت: جست‌وجو، صدور، ویرایش و ابطال رسید دانش‌آموزان.
/// </summary>
[ApiController]
[Route("api/finance/receipts")]
[RequireFeature("StudentReceipts")]
public sealed class ReceiptsController(
    ReceiptVoucherService receiptService,
    AccountingDefaultsService accountingDefaults,
    PermissionService permissions,
    StudentArchiveService archive,
    DashboardCache dashboard) : ControllerBase
{
    /// <summary>
    /// Form key for the View, Add, Del and Void checks in this controller; Edit is never checked
    /// against it here.
    /// </summary>
    private const string FormName = "FrmReceipts";
    /// <summary>
    /// Separate form key whose Edit right, together with View on FormName, is what allows editing a
    /// receipt.
    /// </summary>
    private const string EditFormName = "School.Receipts.Edit";

    /// <summary>دسترسی‌های ماژول مالی به تفکیک فرم‌ها (نمایش/افزودن/ویرایش/حذف/...).</summary>
    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Serializing with the web defaults turns the permission object into a JSON object so one
        // property can be replaced before returning. Setting a key that is not already present on
        // a JsonNode adds a new property instead of overwriting, so the key written below must
        // match the serialized name of the Edit member.
        var node = System.Text.Json.JsonSerializer.SerializeToNode(
            await permissions.GetPermissionsAsync(UserId(), FormName),
            System.Text.Json.JsonSerializerOptions.Web)!;
        // ویرایش پرداخت نیازمند حق نمایش فرم و حق فرم ویرایش پرداخت است
        node[PermissionColumn.Edit] = await CanEditPaymentAsync();
        return Ok(node);
    }

    /// <summary>
    /// Search needs only View. The optional filters are bundled into ReceiptSearchFilter in
    /// constructor order, and paging defaults to page 1 with 30 items, passed through to the
    /// service as received.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] int? studentId, [FromQuery] DateTime? from, [FromQuery] DateTime? to,
        [FromQuery] string? q, [FromQuery] int page = 1, [FromQuery] int pageSize = 30,
        [FromQuery] int? userId = null, [FromQuery] int? gradeId = null, [FromQuery] int? sectionId = null,
        [FromQuery] int? cashBoxAccountId = null, [FromQuery] int? centerId = null,
        [FromQuery] string? status = null, [FromQuery] decimal? minAmount = null, [FromQuery] decimal? maxAmount = null)
    {
        await EnsureAsync(PermissionColumn.View);
        var filter = new ReceiptSearchFilter(studentId, from, to, q, userId, gradeId, sectionId,
            cashBoxAccountId, centerId, status, minAmount, maxAmount);
        return Ok(await receiptService.SearchAsync(filter, page, pageSize));
    }

    [HttpGet("student-summary/{studentId:int}")]
    public async Task<IActionResult> StudentSummary(int studentId)
    {
        await EnsureAsync(PermissionColumn.View);
        var summary = await receiptService.StudentSummaryAsync(studentId);
        // A null summary from the service is reported as 404 rather than as an empty result.
        return summary is null ? NotFound(new { message = "دانش‌آموز یافت نشد." }) : Ok(summary);
    }

    [HttpGet("allocation-preview")]
    public async Task<IActionResult> AllocationPreview(
        [FromQuery] int studentId, [FromQuery] decimal amount, [FromQuery] decimal useCredit = 0)
    {
        await EnsureAsync(PermissionColumn.View);
        return Ok(await receiptService.PreviewAllocationAsync(studentId, amount, useCredit));
    }

    [HttpGet("monthly-summary")]
    public async Task<IActionResult> MonthlySummary([FromQuery] int year, [FromQuery] int month)
    {
        await EnsureAsync(PermissionColumn.View);
        // Bounds are inclusive: year 2000 with month 12 passes, while year 1999 or month 13
        // returns 400 before the service is called. The permission check runs first, so a caller
        // without View gets the permission failure instead of this validation.
        if (year is < 2000 or > 2100 || month is < 1 or > 12)
            return BadRequest(new { message = "سال/ماه نامعتبر است." });
        return Ok(await receiptService.MonthlySummaryAsync(year, month));
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        await EnsureAsync(PermissionColumn.View);
        var doc = await receiptService.GetByIdAsync(id);
        return doc is null ? NotFound(new { message = "سند یافت نشد." }) : Ok(doc);
    }

    /// <summary>اقساط باز و مشروط قابل تسویه یک دانش‌آموز (به‌همراه مبلغ تسویه و مانده بدهی).</summary>
    [HttpGet("student-installments/{studentId:int}")]
    public async Task<IActionResult> GetStudentInstallments(int studentId, [FromQuery] int? editingShId)
    {
        await EnsureAsync(PermissionColumn.View);
        return Ok(await receiptService.GetOpenInstallmentsAsync(studentId, editingShId));
    }

    /// <summary>فاکتورهای باز یک دانش‌آموز (پیگیری کامل‌نشده) برای تسویه مستقیم با رسید.</summary>
    [HttpGet("student-invoices/{studentId:int}")]
    public async Task<IActionResult> GetStudentOpenInvoices(int studentId)
    {
        await EnsureAsync(PermissionColumn.View);
        return Ok(await receiptService.GetOpenInvoicesAsync(studentId));
    }

    /// <summary>حساب‌های صندوق/بانک.</summary>
    [HttpGet("cash-accounts")]
    public async Task<IActionResult> GetCashAccounts()
    {
        await EnsureAsync(PermissionColumn.View);
        return Ok(await receiptService.GetCashAccountsAsync());
    }

    /// <summary>نرخ تبدیل ارز به ارز پایه به تاریخ داده‌شده.</summary>
    [HttpGet("exchange-rate")]
    public async Task<IActionResult> GetExchangeRate(
        [FromQuery] int fromCurrencyId, [FromQuery] int baseCurrencyId,
        [FromQuery] DateTime date, [FromQuery] string rateType = "SPOT")
    {
        await EnsureAsync(PermissionColumn.View);
        // Converting a currency to itself returns a rate of 1 with source System and the requested
        // date, without querying stored rates; rateType plays no part in that case.
        if (fromCurrencyId == baseCurrencyId)
            return Ok(new { rate = 1m, source = "System", effectiveDate = date });

        var rate = await receiptService.GetExchangeRateForDateAsync(fromCurrencyId, baseCurrencyId, date, rateType);
        return rate is null
            ? NotFound(new { message = "نرخ ارز برای این تاریخ یافت نشد." })
            : Ok(rate);
    }

    /// <summary>صدور رسید/سند دستی.</summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateReceiptRequest request)
    {
        await EnsureAsync(PermissionColumn.Add);
        // The accounting context is fetched for the current user with the General document kind.
        // The created document's Header.ShID builds the location of the 201 response.
        var doc = await receiptService.CreateAsync(request, UserId(), accounting: await accountingDefaults.GetContextAsync(UserId(), AccountingDocKind.General));
        dashboard.MarkStale();
        return Created($"/api/finance/receipts/{doc.Header.ShID}", doc);
    }

    /// <summary>صدور گروهی چند سند.</summary>
    [HttpPost("batch")]
    public async Task<IActionResult> CreateBatch([FromBody] List<CreateReceiptRequest> requests)
    {
        await EnsureAsync(PermissionColumn.Add);
        // A null or empty list is rejected with 400. Otherwise the whole list goes to the service
        // in one call, and the response reports how many documents came back.
        if (requests is null || requests.Count == 0)
            return BadRequest(new { message = "درخواستی ارسال نشده است." });
        var docs = await receiptService.CreateBatchAsync(requests, UserId(), accounting: await accountingDefaults.GetContextAsync(UserId(), AccountingDocKind.General));
        return Ok(new { count = docs.Count, items = docs });
    }

    /// <summary>ویرایش سند دستی (با کنترل همروندی).</summary>
    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] EditReceiptRequest request)
    {
        // Editing needs View on the receipts form and Edit on the separate edit form, the same
        // pair CanEditPaymentAsync reports. Both checks run before the body is validated.
        await EnsureAsync(PermissionColumn.View);
        await permissions.EnsureAsync(UserId(), EditFormName, PermissionColumn.Edit);
        if (request is null)
            return BadRequest(new { message = "درخواستی ارسال نشده است." });
        // A reason is mandatory; null, empty or whitespace-only text returns 400.
        if (string.IsNullOrWhiteSpace(request.Reason))
            return BadRequest(new { message = "ذکر علت ویرایش الزامی است." });
        try
        {
            var doc = await receiptService.EditAsync(id, request, UserId(), await accountingDefaults.GetContextAsync(UserId(), AccountingDocKind.General));
            dashboard.MarkStale();
            return Ok(doc);
        }
        catch (ReceiptConcurrencyException ex)
        {
            // A ReceiptConcurrencyException becomes 409 with its message. The dashboard is left
            // untouched because MarkStale is only reached on success.
            return Conflict(new { message = ex.Message });
        }
    }

    /// <summary>حذف سند مالی مجاز نیست؛ به‌جای حذف از «ابطال» استفاده کنید.</summary>
    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        // The Del right is still checked, so a caller without it gets the permission failure. A
        // caller with it always receives 409, because financial documents are never deleted here.
        await EnsureAsync(PermissionColumn.Del);
        return Conflict(new { message = "حذف سند مالی مجاز نیست؛ از ابطال استفاده کنید." });
    }

    /// <summary>ابطال (سند ابطالی معکوس — هرگز حذف فیزیکی).</summary>
    [HttpPost("{id:int}/void")]
    public async Task<IActionResult> Void(int id, [FromBody] VoidReceiptRequest request)
    {
        await EnsureAsync(PermissionColumn.Void);
        // The null-conditional also covers a missing body; after this guard, request is known to
        // be non-null.
        if (string.IsNullOrWhiteSpace(request?.Reason))
            return BadRequest(new { message = "علت ابطال الزامی است." });
        try
        {
            // The reason and the caller's concurrency stamp are forwarded. A
            // ReceiptConcurrencyException returns 409 before the dashboard or the archive is
            // touched.
            await receiptService.VoidAsync(id, request.Reason, UserId(), request.ConcurrencyStamp);
        }
        catch (ReceiptConcurrencyException ex)
        {
            return Conflict(new { message = ex.Message });
        }
        dashboard.MarkStale();
        // ثبت ابطال سند در بایگانی اسناد
        await archive.MarkCancelledAsync(ArchivedDocumentTypes.Receipt, id, request.Reason, UserId());
        return Ok(new { message = "سند ابطال شد." });
    }

    private async Task<bool> CanEditPaymentAsync()
    {
        // The && skips the edit-form lookup when View is already missing. The result overrides the
        // Edit flag returned by GetPermissions.
        return await permissions.HasPermissionAsync(UserId(), FormName, PermissionColumn.View)
            && await permissions.HasPermissionAsync(UserId(), EditFormName, PermissionColumn.Edit);
    }

    /// <summary>
    /// Resolved from the current HttpContext on every call rather than cached.
    /// </summary>
    private int UserId() => permissions.GetUserId(HttpContext);

    /// <summary>
    /// Returns a plain Task, so a denied right can only stop the action by throwing. Each caller
    /// awaits it before doing any work.
    /// </summary>
    private Task EnsureAsync(string col) => permissions.EnsureAsync(UserId(), FormName, col);
}
