/*
 * Serves the year-end closing workflow over HTTP: fee revenue release, listing and opening fiscal
 * years, previewing and executing closing entries, and reopening a closed year. Each action first
 * awaits a permission check on this controller's form for the current user. It then hands the work
 * to FiscalYearClosingService or FeeRevenueReleaseService. The actions that change data write an
 * audit record afterwards: revenue release, opening the next year and executing the closing.
 * Execute and Reopen also demand system-admin rights, checked before the form permission. The
 * revenue-release run is described as the first closing step, to be done before the year is
 * closed.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

[ApiController]
[Route("api/accounting/closing")]
[RequireFeature("Accounting")]
public sealed class FiscalYearClosingController : ControllerBase
{
    /// <summary>
    /// Every permission lookup in this controller is keyed by this form name, so renaming it
    /// changes which permission row governs all actions.
    /// </summary>
    const string FormName = "FrmFiscalYearClosing";

    readonly FiscalYearClosingService _closingService;
    readonly FeeRevenueReleaseService _revenueRelease;
    readonly PermissionService _permissions;
    readonly AuditLogService _auditLog;

    public FiscalYearClosingController(
        FiscalYearClosingService closingService,
        FeeRevenueReleaseService revenueRelease,
        PermissionService permissions,
        AuditLogService auditLog)
    {
        _closingService = closingService;
        _revenueRelease = revenueRelease;
        _permissions = permissions;
        _auditLog = auditLog;
    }

    /// <summary>پیش‌نمایش رسید درآمد شهریه تا آخر دورهٔ عملیاتی جدید (بدون ثبت).</summary>
    [HttpGet("revenue-release/preview")]
    public async Task<IActionResult> RevenueReleasePreview([FromQuery] DateTime? periodEnd)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, FormPermissionCols.CanView);
        // Without periodEnd the cut-off is today; .Date drops any time part, so a value sent with
        // a time of 15:30 is treated as the start of that day.
        var preview = await _revenueRelease.PreviewAsync(periodEnd?.Date ?? DateTime.Today);
        return Ok(preview);
    }

    /// <summary>
    /// مرحلهٔ اول اختتامیه: رسید درآمد قبل از بستن سال.
    /// </summary>
    [HttpPost("revenue-release/run")]
    public async Task<IActionResult> RevenueReleaseRun([FromQuery] DateTime? periodEnd)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, FormPermissionCols.CanAdd);
        // Uses the same cut-off default as the preview, so a preview and a run sent without a date
        // on the same day cover the same period.
        var result = await _revenueRelease.RunAsync(periodEnd?.Date ?? DateTime.Today, CurrentUserId());

        // The audit data stores the raw periodEnd, which may be null, while the note text shows
        // the resolved cut-off date.
        await _auditLog.SafeLogAsync(
            PermissionCatalog.ModuleName,
            PermissionCatalog.Modules.Tuition,
            "RevenueReleaseRun",
            null,
            null,
            new { periodEnd },
            notes: $"ثبت رسید درآمد فیزیکی تا {periodEnd?.Date ?? DateTime.Today:yyyy/MM/dd}");

        // If Entries is 3, Amount is 1500000 and Skipped is 2, the message reports 3 rows for
        // 1,500,000 plus 2 rows already recorded. N0 groups thousands with no decimals, and the
        // skipped clause is added only when Skipped is above zero.
        var message = result.Entries == 0
            ? "موردی برای ثبت رسید درآمد یافت نشد."
            : $"{result.Entries} ردیف در مبلغ {result.Amount:N0} ثبت شد" +
              (result.Skipped > 0 ? $"؛ {result.Skipped} ردیف قبلاً ثبت شده بود." : ".");

        return Ok(new { result.Entries, result.Amount, result.Skipped, message });
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // No EnsureAsync here, because the client needs the flags even when access is denied.
        // canReopenEntireFiscalSchool reflects only the system-admin half of what Reopen checks.
        var set = await _permissions.GetPermissionsAsync(CurrentUserId(), FormName);
        var isSystemAdmin = await _permissions.IsSystemAdminAsync(CurrentUserId());

        return Ok(new
        {
            view = set.CanView,
            add = set.CanAdd,
            edit = set.CanEdit,
            delete = set.CanDelete,
            print = set.CanPrint,
            export = set.CanExport,
            canReopenEntireFiscalSchool = isSystemAdmin
        });
    }

    [HttpGet("fiscal-years")]
    public async Task<IActionResult> GetFiscalYears()
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, FormPermissionCols.CanView);
        var years = await _closingService.GetFiscalYearsAsync();
        return Ok(years);
    }

    [HttpPost("fiscal-years/next")]
    public async Task<IActionResult> OpenNextFiscalYear()
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, FormPermissionCols.CanAdd);
        // The audit record is written only after creation succeeds, using the returned year's id
        // and name.
        var fy = await _closingService.OpenNextFiscalYearAsync();
        await _auditLog.SafeLogAsync(
            PermissionCatalog.ModuleName,
            PermissionCatalog.Modules.Tuition,
            "OpenNextFiscalYear",
            fy.FiscalYearID.ToString(),
            fy.Name,
            fy,
            notes: $"ایجاد سال مالی بعدی {fy.Name} ({fy.StartDate:yyyy/MM/dd} تا {fy.EndDate:yyyy/MM/dd})");
        return Ok(new
        {
            fiscalYear = fy,
            message = $"سال مالی بعدی «{fy.Name}» ایجاد شد ({fy.StartDate:yyyy/MM/dd} تا {fy.EndDate:yyyy/MM/dd})."
        });
    }

    [HttpGet("year-end-defaults")]
    public async Task<IActionResult> Defaults()
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, FormPermissionCols.CanView);
        // Passes null for both arguments.
        var defaults = await _closingService.GetDefaultOptionsAsync(null, null);
        return Ok(defaults);
    }

    [HttpGet("{id:int}/preview")]
    public async Task<IActionResult> Preview(int id)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, FormPermissionCols.CanView);
        // The GET preview sends null options. The POST variant below builds options from the body
        // via ToOptions, so a caller can preview exactly what Execute would receive.
        var preview = await _closingService.GetPreviewAsync(id, null);
        return Ok(preview);
    }

    [HttpPost("{id:int}/preview")]
    public async Task<IActionResult> PreviewWithOptions(int id, [FromBody] FiscalYearClosingRequest request)
    {
        await _permissions.EnsureAsync(CurrentUserId(), FormName, FormPermissionCols.CanView);
        var preview = await _closingService.GetPreviewAsync(id, request.ToOptions());
        return Ok(preview);
    }

    [HttpPost("{id:int}/execute")]
    public async Task<IActionResult> Execute(int id, [FromBody] FiscalYearClosingRequest request)
    {
        // Both checks must pass in order: system admin first, then CanAdd on the form. The full
        // request, not ToOptions, is passed to the service and logged as audit data.
        await _permissions.EnsureSystemAdminAsync(
            CurrentUserId(),
            "بستن تام دبستان فقط برای مدیران سیستم قابل دسترس است.");
        await _permissions.EnsureAsync(CurrentUserId(), FormName, FormPermissionCols.CanAdd);
        var result = await _closingService.ExecuteClosingAsync(id, CurrentUserId(), request);
        await _auditLog.SafeLogAsync(
            PermissionCatalog.ModuleName,
            PermissionCatalog.Modules.Tuition,
            "ExecuteClosingEntries",
            id.ToString(),
            null,
            request,
            notes: $"ثبت اسناد اختتامیه سال مالی {id}");
        return Ok(result);
    }

    /// <summary>
    /// Reason is optional, and the whole body may be absent.
    /// </summary>
    public sealed record ReopenFiscalYearRequest(string? Reason);

    /// <summary>بازگشایی کامل دبستان پس از بستن تام — فقط مدیر سیستم.</summary>
    [HttpPost("{id:int}/reopen")]
    public async Task<IActionResult> Reopen(int id, [FromBody] ReopenFiscalYearRequest? req)
    {
        // Reopening requires system admin plus CanEdit, unlike Execute, which requires CanAdd. A
        // missing body reaches the service as a null reason.
        await _permissions.EnsureSystemAdminAsync(
            CurrentUserId(),
            "بازگشایی کامل دبستان فقط برای مدیران سیستم قابل دسترس است.");
        await _permissions.EnsureAsync(CurrentUserId(), FormName, FormPermissionCols.CanEdit);

        await _closingService.ReopenFiscalYearAsync(id, req?.Reason, CurrentUserId());
        return Ok(new { message = "سال مالی بازگشایی شد." });
    }

    /// <summary>
    /// The id is read from HttpContext on every call, so one request resolves it several times.
    /// </summary>
    int CurrentUserId() => _permissions.GetUserId(HttpContext);
}
