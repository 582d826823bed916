/*
 * Backs the quick account wizard and the Excel import of opening balances. Listing and template
 * endpoints need CanView on FrmAccounts, while creation and import need CanAdd. Wizard calls go to
 * QuickAccountService, keyed by an account kind taken from the route. Template download and file
 * import go to QuickImportService. Results come back as JSON, except the template, which is sent
 * as an .xlsx file.
 */
using TeldaLio.Web.Constants;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Accounting;

/// <summary>
/// ایجاد سریع حساب تفصیلی و حساب کل (ویزارد) + دریافت سند تعادل اولیه (Import)
/// </summary>
[ApiController, Route("api/accounting/quick"), RequireFeature(FeatureNames.Accounting)]
public sealed class QuickAccountsController : ControllerBase
{
    private readonly QuickAccountService _quick;
    private readonly QuickImportService _import;
    private readonly PermissionService _permissions;
    private const string FormName = "FrmAccounts";

    public QuickAccountsController(QuickAccountService quick, QuickImportService import, PermissionService permissions)
    { _quick = quick; _import = import; _permissions = permissions; }

    private int Uid() => _permissions.GetUserId(HttpContext);

    /// <summary>انواع حساب قابل ایجاد با ویزارد</summary>
    [HttpGet("kinds")]
    public async Task<IActionResult> Kinds()
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.CanView);
        // Returned straight from a static member of QuickAccountService, without using the
        // injected instance.
        return Ok(QuickAccountService.AvailableKinds);
    }

    [HttpGet("{kind}/context")]
    public async Task<IActionResult> Context(string kind)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.CanView);
        var ctx = await _quick.GetContextAsync(kind);
        return Ok(ctx);
    }

    /// <summary>لیست حساب‌های موجود یک نوع</summary>
    [HttpGet("{kind}")]
    public async Task<IActionResult> List(string kind, [FromQuery] string? search)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.CanView);
        var rows = await _quick.ListAsync(kind, search);
        return Ok(rows);
    }

    /// <summary>ایجاد یک آیتم با ویزارد</summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] QuickAccountRequest request)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.CanAdd);
        var r = await _quick.CreateAsync(request, Uid());
        // The message combines the kind label, name and new code with the parent account's code
        // and name, so the client can show where the account was placed.
        return Ok(new
        {
            accountId = r.AccountID,
            accountCode = r.AccountCode,
            accountName = r.AccountName,
            kindLabel = r.KindLabel,
            message = $"{r.KindLabel} «{r.AccountName}» با کد {r.AccountCode} (ذیل {r.ParentCode} — {r.ParentName}) ایجاد شد"
        });
    }

    /// <summary>قالب آماده واردات سند تعادل اولیه (کل یا تفصیلی)</summary>
    [HttpGet("templates")]
    public async Task<IActionResult> Templates()
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.CanView);
        return Ok(QuickImportService.AvailableTemplates);
    }

    /// <summary>دانلود یک قالب اکسل</summary>
    [HttpGet("template/{key}")]
    public async Task<IActionResult> Template(string key)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.CanView);
        var bytes = _import.BuildTemplate(key);
        // Only the download file name depends on the key, which is matched without regard to case.
        // "items" and "details" get their own names, and any other key falls back to the general
        // accounts name. For example, "Details" yields the details name.
        var fileName = key.Equals("items", StringComparison.OrdinalIgnoreCase) ? "قالب واردات صفحات کالا"
            : key.Equals("details", StringComparison.OrdinalIgnoreCase) ? "قالب واردات حساب‌های تفصیلی"
            : "قالب واردات حساب‌های کل";
        return File(bytes, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", fileName + ".xlsx");
    }

    [HttpPost("import/{kind}")]
    [RequestSizeLimit(12_000_000)]
    public async Task<IActionResult> Import(string kind, IFormFile? file)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.CanAdd);

        // Rejects a missing or zero-length upload before any parsing. The extension test that
        // follows looks only at the file name, not at the content.
        if (file is null || file.Length == 0) return BadRequest(new { message = "فایل خالی است" });
        if (!file.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            return BadRequest(new { message = "فقط فایل با پسوند xlsx پشتیبانی می‌شود" });

        // The upload stream is disposed when the action returns, after the import has finished
        // reading it.
        await using var stream = file.OpenReadStream();
        // A kind of "items" in any letter case goes to the item importer. Every other kind,
        // including unknown ones, is passed as is to the account importer.
        var result = kind.Equals("items", StringComparison.OrdinalIgnoreCase)
            ? await _import.ImportItemsAsync(stream, Uid())
            : await _import.ImportAccountsAsync(kind, stream, Uid());
        return Ok(result);
    }
}
