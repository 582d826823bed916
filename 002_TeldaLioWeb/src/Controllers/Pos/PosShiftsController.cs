/*
 * Runs the point-of-sale shift lifecycle: reporting the caller's rights, building the shift
 * context, opening a shift, and producing the close form, the closing and the shift report, plus a
 * filtered shift list. The context and open actions also read the General accounting defaults from
 * AccountingDefaultsService, so a cash-account lock set there decides which cash box the shift
 * uses. A failed cash count at opening comes back as a 409 that carries the figures the client
 * needs. The ShiftID returned by open is the id the close-form, close and report routes take.
 */
using System.Threading;
using System.Threading.Tasks;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Models.Pos;
using TeldaLio.Web.Services;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.Pos;

[ApiController]
[Route("api/pos/shifts")]
[RequireFeature("FullCommercial")]
public sealed class PosShiftsController : ControllerBase
{
    private readonly PosShiftService _shifts;
    private readonly PermissionService _permissions;
    private readonly AccountingDefaultsService _accountingDefaults;
    /// <summary>
    /// This is public, unlike the other controllers' form names, and holds the same value
    /// PosSalesController uses, so sale and shift rights are shared.
    /// </summary>
    public const string FormName = "FrmInvoicePos";

    public PosShiftsController(PosShiftService shifts, PermissionService permissions, AccountingDefaultsService accountingDefaults)
    { _shifts = shifts; _permissions = permissions; _accountingDefaults = accountingDefaults; }

    private int Uid() => _permissions.GetUserId(HttpContext);

    // مسترس دسترسی‌های اقدامی فاکتور پوز (همان الگوی اقدام‌بر هسته فاکتور)
    [HttpGet("permissions")]
    public async Task<IActionResult> Permissions()
    {
        var uid = Uid();
        // View is required first; once that passes, the response can report view as true without
        // asking again.
        await _permissions.EnsureAsync(uid, FormName, PermissionCols.View);
        // The nine rights are queried one after another, each awaited before the next starts.
        bool add = await _permissions.HasPermissionAsync(uid, FormName, PermissionCols.Add);
        bool edit = await _permissions.HasPermissionAsync(uid, FormName, PermissionCols.Edit);
        bool delete = await _permissions.HasPermissionAsync(uid, FormName, PermissionCols.Delete);
        bool print = await _permissions.HasPermissionAsync(uid, FormName, PermissionCols.Print);
        bool history = await _permissions.HasPermissionAsync(uid, FormName, PermissionCols.History);
        bool admin = await _permissions.HasPermissionAsync(uid, FormName, PermissionCols.Admin);
        bool register = await _permissions.HasPermissionAsync(uid, FormName, PermissionCols.Register);
        bool lock_ = await _permissions.HasPermissionAsync(uid, FormName, PermissionCols.Lock);
        bool review = await _permissions.HasPermissionAsync(uid, FormName, PermissionCols.Review);
        // The lock flag is held in lock_ and sent as @lock, because lock is a C# keyword.
        return Ok(new { view = true, add, edit, delete, print, history, admin, register, @lock = lock_, review });
    }

    [HttpGet("context")]
    public async Task<IActionResult> Context([FromQuery] string? machine)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.View);
        var ctx = await _shifts.GetContextAsync(Uid(), machine);
        // قفل صندوق سند-محور (هم‌سنگ با تمام فرم‌های سند): تنظیم سند صندوق null باشد «حساب صندوق (پیشفرض / حواله)» قفل است و صندوق از همین پوز می‌آید (GL 2.3).
        var uc = await _accountingDefaults.GetContextAsync(Uid(), AccountingDocKind.General);
        // The override applies only when all three hold: the defaults exist, the cash account may
        // not be changed, and CashSource is exactly "PosMachineCash". For example, with
        // CanChangeCashAccount false, that source and CashAccountID 7, both LockedCashBoxID and
        // SuggestedCashBoxID become 7. In every other case the context goes back as
        // PosShiftService built it.
        if (uc is not null && !uc.CanChangeCashAccount && uc.CashSource == "PosMachineCash")
        {
            // LockedCashBoxID همان پوز این گردش است (سرور با قفل تعمیم داده)
            ctx = ctx with { LockedCashBoxID = uc.CashAccountID, SuggestedCashBoxID = uc.CashAccountID };
        }
        return Ok(ctx);
    }

    [HttpPost("open")]
    public async Task<IActionResult> Open([FromBody] PosOpenShiftRequest request)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.Add);
        try
        {
            // تعمیم قفل صندوق (GL 2.3): صندوق بازی از همین پوز صندوق زیر-حساب سند دار می‌آید.
            var uc = await _accountingDefaults.GetContextAsync(Uid(), AccountingDocKind.General);
            var shift = await _shifts.OpenAsync(request, Uid(), uc);
            return Ok(new { shift, message = $"شیفت بازی {shift.ShiftID} باز شد • {shift.CashBoxName}" });
        }
        catch (PosOpeningDifferenceException ex)
        {
            // Only PosOpeningDifferenceException is turned into a 409; it carries
            // needsOpeningDifference with the book balance, the declared cash and their
            // difference. Any other exception passes through unhandled.
            return Conflict(new
            {
                message = ex.Message,
                needsOpeningDifference = true,
                bookBalance = ex.BookBalance,
                declaredCash = ex.DeclaredCash,
                difference = ex.Difference
            });
        }
    }

    [HttpGet("{shiftId:long}/close-form")]
    public async Task<IActionResult> CloseForm(long shiftId)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.View);
        var state = await _shifts.GetCloseFormAsync(shiftId, Uid());
        return Ok(state);
    }

    [HttpPost("{shiftId:long}/close")]
    public async Task<IActionResult> Close(long shiftId, [FromBody] PosCloseShiftRequest request)
    {
        // Closing a shift is checked against Add, not Edit.
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.Add);
        var report = await _shifts.CloseAsync(shiftId, request, Uid());
        return Ok(report);
    }

    [HttpGet("{shiftId:long}/report")]
    public async Task<IActionResult> Report(long shiftId)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.View);
        // Unlike GetCloseFormAsync, the report call is given only the shift id and not the
        // caller's id.
        var report = await _shifts.GetReportAsync(shiftId);
        return Ok(report);
    }

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] DateTime? from, [FromQuery] DateTime? to, [FromQuery] int? userId, [FromQuery] int limit = 50)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionCols.View);
        // All filters are optional and passed as given; limit is 50 when omitted, and userId may
        // name any user.
        var shifts = await _shifts.ListAsync(from, to, userId, limit);
        return Ok(shifts);
    }
}
