/*
 * Serves journal entries under api/accounting/journal-entries: search, read, create, update,
 * delete, status changes, reversal and validation, plus lookups for accounts, fiscal years and
 * exchange rates. Each action checks one permission column on FrmJournalEntries through
 * EnsureAsync, then delegates to JournalEntryService or JournalEntryValidationService. The
 * CanPrint column also acts as the right to post. Saving an entry as confirmed or final, or moving
 * it to either status, needs that right, and Create, Update and Validate pass the user's CanPrint
 * state as canPostFinal. Create and Update also load the general-document accounting context
 * before saving.
 */
using TeldaLio.Web.Models;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/journal-entries")]
public sealed class JournalEntriesController : ControllerBase
{
    const string FormName = "FrmJournalEntries";

    readonly JournalEntryService _journalService;
    readonly JournalEntryValidationService _validationService;
    readonly PermissionService _permissions;
    readonly AccountingDefaultsService _accountingDefaults;

    public JournalEntriesController(
        JournalEntryService journalService,
        JournalEntryValidationService validationService,
        PermissionService permissions,
        AccountingDefaultsService accountingDefaults)
    {
        _journalService = journalService;
        _validationService = validationService;
        _permissions = permissions;
        _accountingDefaults = accountingDefaults;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Returns the raw permission set without EnsureAsync, so users with no view right still
        // learn what they may do.
        var set = await _permissions.GetPermissionsAsync(UserId(), FormName);
        return Ok(set);
    }

    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] DateTime? from,
        [FromQuery] DateTime? to,
        [FromQuery] int? entryType,
        [FromQuery] string? status,
        [FromQuery] int? accountId,
        [FromQuery] int? currencyId,
        [FromQuery] int? filterUserId,
        [FromQuery] int? centerId,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 30)
    {
        await EnsureAsync(FormPermissionCols.CanView);
        // Filters and paging pass straight through; this controller applies no clamping to page or
        // pageSize.
        var result = await _journalService.SearchAsync(from, to, entryType, status, accountId,
            currencyId, filterUserId, centerId, q, page, pageSize);
        return Ok(result);
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> GetById(int id)
    {
        await EnsureAsync(FormPermissionCols.CanView);
        var entry = await _journalService.GetByIdAsync(id);
        // A null result from the service becomes a 404 with a message.
        return entry is null ? NotFound(new { message = "سند یافت نشد." }) : Ok(entry);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveJournalEntryRequest request)
    {
        await EnsureAsync(FormPermissionCols.CanAdd);
        // request?.Status keeps a null body from failing here; a null status needs no posting
        // right.
        await EnsurePostIfFinalAsync(request?.Status);
        // Queried even when the status does not post, so the service always knows whether final
        // posting is allowed.
        var canPostFinal = await _permissions.HasPermissionAsync(UserId(), FormName, FormPermissionCols.CanPrint);
        var accounting = await _accountingDefaults.GetContextAsync(UserId(), AccountingDocKind.General);
        var entry = await _journalService.CreateAsync(request, UserId(), canPostFinal, accounting);
        // The Location header uses the saved header's RegHeadID, so it refers to the stored entry.
        return Created($"/api/accounting/journal-entries/{entry.Header.RegHeadID}", entry);
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] SaveJournalEntryRequest request)
    {
        await EnsureAsync(FormPermissionCols.CanEdit);
        await EnsurePostIfFinalAsync(request?.Status);
        var canPostFinal = await _permissions.HasPermissionAsync(UserId(), FormName, FormPermissionCols.CanPrint);
        var accounting = await _accountingDefaults.GetContextAsync(UserId(), AccountingDocKind.General);
        var entry = await _journalService.UpdateAsync(id, request, UserId(), canPostFinal, accounting);
        return Ok(entry);
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        await EnsureAsync(FormPermissionCols.CanDelete);
        var result = await _journalService.DeleteAsync(id);
        return Ok(result);
    }

    [HttpGet("accounts")]
    public async Task<IActionResult> SearchAccounts(
        [FromQuery] string? q,
        [FromQuery] int top = 50,
        [FromQuery] string? scope = null)
    {
        await EnsureAsync(FormPermissionCols.CanView);
        // A blank query allows up to 5000 rows, a text query up to 100. With top=200, q "cash"
        // gives 100 and no q gives 200. A negative top passes through unchanged.
        var take = string.IsNullOrWhiteSpace(q) ? Math.Min(top, 5000) : Math.Min(top, 100);
        var accounts = await _journalService.SearchAccountsAsync(q, take, scope);
        return Ok(accounts);
    }

    [HttpGet("fiscal-years")]
    public async Task<IActionResult> GetFiscalYears()
    {
        await EnsureAsync(FormPermissionCols.CanView);
        var years = await _journalService.GetFiscalYearsAsync();
        return Ok(years);
    }

    [HttpGet("exchange-rate")]
    public async Task<IActionResult> GetExchangeRate(
        [FromQuery] int fromCurrencyId,
        [FromQuery] int baseCurrencyId,
        [FromQuery] DateTime date,
        [FromQuery] string rateType = "SPOT")
    {
        await EnsureAsync(FormPermissionCols.CanView);
        var rate = await _journalService.GetLatestRateAsync(fromCurrencyId, baseCurrencyId, date, rateType);
        // rateType defaults to "SPOT"; no rate found gives a 404.
        return rate is null ? NotFound(new { message = "نرخ ارز یافت نشد." }) : Ok(rate);
    }

    [HttpPost("{id:int}/change-status")]
    public async Task<IActionResult> ChangeStatus(int id, [FromBody] ChangeStatusRequest request)
    {
        await EnsureAsync(FormPermissionCols.CanEdit);
        // A blank status is rejected before the posting check. After this line, request is known
        // to be non-null.
        if (string.IsNullOrWhiteSpace(request?.NewStatus))
            return BadRequest(new { message = "وضعیت جدید را انتخاب کنید." });

        await EnsurePostIfFinalAsync(request.NewStatus);

        var result = await _journalService.ChangeStatusAsync(id, request.NewStatus, UserId());
        return Ok(result);
    }

    [HttpPost("{id:int}/reverse")]
    public async Task<IActionResult> Reverse(int id, [FromBody] ReverseEntryRequest request)
    {
        // Reversal is gated by CanPrint, the posting right, not by CanEdit.
        await EnsureAsync(FormPermissionCols.CanPrint);
        var result = await _journalService.ReverseAsync(id, UserId(), request?.Reason);
        return Ok(result);
    }

    [HttpPost("validate")]
    public async Task<IActionResult> Validate([FromBody] SaveJournalEntryRequest request)
    {
        await EnsureAsync(FormPermissionCols.CanAdd);
        var canPostFinal = await _permissions.HasPermissionAsync(UserId(), FormName, FormPermissionCols.CanPrint);
        // Unlike Create, validation passes null instead of an accounting context and needs only
        // CanAdd.
        var result = await _validationService.ValidateAsync(request, UserId(), canPostFinal, null);
        return Ok(result);
    }

    public sealed record ReverseEntryRequest(string? Reason);

    int UserId() => _permissions.GetUserId(HttpContext);

    Task EnsureAsync(string col) => _permissions.EnsureAsync(UserId(), FormName, col);

    async Task EnsurePostIfFinalAsync(string? status)
    {
        // Only an exact match with the confirmed or final status constants needs the posting
        // right. Null or any other status passes.
        var needsPost = status is JournalEntryService.StatusConfirmed or JournalEntryService.StatusFinal;
        // Because of short-circuiting, the permission query runs only when the status would post.
        if (needsPost && !await _permissions.HasPermissionAsync(
                UserId(), FormName, FormPermissionCols.CanPrint))
            throw new UnauthorizedAccessException("برای ثبت / نهایی‌سازی سند دسترسی چاپ لازم است.");
    }
}
