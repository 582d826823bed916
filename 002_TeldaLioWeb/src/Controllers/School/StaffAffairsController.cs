/*
 * Serves the FrmPayroll staff affairs endpoints, behind the Payroll feature: the daily staff
 * attendance sheet, leave records and staff advances. Each action checks a FrmPayroll permission
 * column through PermissionService before calling StaffAffairsService. Most actions turn an
 * InvalidOperationException from the service into a 400 carrying its message. Deleting a leave
 * does more work afterwards: it rebuilds attendance from device events over the past part of the
 * leave's range, then closes the already-closed days in that range again. Creating an advance
 * first loads the user's general accounting defaults, and cancelling one writes an audit entry.
 */
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Devices;
using TeldaLio.Web.Services.Payroll;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// امور پرسنلی (FrmPayroll): حضور و غیاب روزانه پرسنل + مرخصی و
/// پیش‌پرداخت پرسنل. مجوزها از نام فرم FrmPayroll دریافت می‌شوند.
/// حذف مرخصی بازهٔ گذشتهٔ آن را دوباره مشتق می‌کند و روزهای بسته‌شدهٔ
/// آن بازه را دوباره می‌بندد.
/// </summary>
[ApiController]
[Route("api/school/staff-affairs")]
[RequireFeature("Payroll")]
public sealed class StaffAffairsController : ControllerBase
{
    private readonly StaffAffairsService _affairs;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Used only by CreateAdvance to fetch the user's default accounting context.
    /// </summary>
    private readonly AccountingDefaultsService _accountingDefaults;
    private const string FormName = "FrmPayroll";

    public StaffAffairsController(
        StaffAffairsService affairs,
        PermissionService permissions,
        AccountingDefaultsService accountingDefaults)
    {
        _affairs = affairs;
        _permissions = permissions;
        _accountingDefaults = accountingDefaults;
    }

    [HttpGet("day-sheet")]
    public async Task<IActionResult> DaySheet(
        [FromQuery] DateTime? date, [FromQuery] int? academicYearId)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.Read);
        try
        {
            // A missing date means today's sheet; a null academic year is passed to the service as
            // is.
            var sheet = await _affairs.GetDaySheetAsync(date ?? DateTime.Today, academicYearId);
            return Ok(sheet);
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("day-sheet")]
    public async Task<IActionResult> SaveDaySheet([FromBody] SaveDaySheetRequest req)
    {
        // Saving the sheet checks BtnSaveWithGrants rather than the Read column needed to view it.
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.BtnSaveWithGrants);
        try
        {
            // The service returns how many entries it settled. Zero or less gives the plain saved
            // message; any positive count, such as 3, is formatted into the settled message.
            var settledCount = await _affairs.SaveDaySheetAsync(req, Uid());
            return Ok(new
            {
                settledCount,
                message = settledCount <= 0
                    ? Messages.AttendanceSaved
                    : string.Format(Messages.AttendanceSavedSettledFormat, settledCount)
            });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("leave-types")]
    public async Task<IActionResult> LeaveTypes()
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.Read);
        var items = await _affairs.GetLeaveTypesAsync();
        return Ok(items);
    }

    [HttpGet("leaves")]
    public async Task<IActionResult> Leaves(
        [FromQuery] int? staffId, [FromQuery] int? year)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.Read);
        var items = await _affairs.GetLeavesAsync(staffId, year);
        return Ok(items);
    }

    [HttpPost("leaves")]
    public async Task<IActionResult> CreateLeave([FromBody] CreateLeaveRequest req)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.Save);
        try
        {
            var id = await _affairs.CreateLeaveAsync(req, Uid());
            return Ok(new { id, message = Messages.LeaveSaved });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpDelete("leaves/{id:int}")]
    public async Task<IActionResult> DeleteLeave(
        int id,
        [FromServices] DeviceEventIngestor ingestor,
        [FromServices] AttendancePolicyService attendancePolicy,
        [FromServices] AttendanceDayCloser dayCloser)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.Delete);
        try
        {
            // The service removes the leave and returns its staff id and date range; raw is the
            // range end before it is clamped to today.
            var (staffId, from, raw) = await _affairs.DeleteLeaveAsync(id);
            // روزهای آینده بازمشتق نمی‌شوند؛ انتهای بازه حداکثر امروز است.
            var to = raw > DateTime.Today ? DateTime.Today : raw;
            // If the whole leave lies in the future, nothing is rebuilt. For example, with from 10
            // days ahead and raw 12 days ahead, to becomes today, from is later than to, and this
            // block is skipped.
            if (from <= to)
            {
                // Rebuilds that staff member's attendance over from..to now that the leave no
                // longer covers those days.
                await ingestor.RederiveAsync(from, to, staffId, Uid());
                // روزهای بسته‌شدهٔ بازه (حداکثر ۶۲ روز گذشته) با force دوباره بسته می‌شوند.
                var from2 = DateTime.Today.AddDays(-62);
                // The closed-day search starts at the later of from and 62 days ago. For example,
                // a leave that started 90 days ago only closes again the days from 62 days ago up
                // to to.
                var days = await attendancePolicy.ClosedDaysAsync(from > from2 ? from : from2, to);
                foreach (var d in days)
                    await dayCloser.CloseDayAsync(d, Uid(), force: true);
            }
            return Ok(new { message = Messages.LeaveDeleted });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpGet("advances")]
    public async Task<IActionResult> Advances(
        [FromQuery] int? staffId, [FromQuery] string? status)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.Read);
        var items = await _affairs.GetAdvancesAsync(staffId, status);
        return Ok(items);
    }

    [HttpPost("advances")]
    public async Task<IActionResult> CreateAdvance([FromBody] CreateAdvanceRequest req)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.Save);
        try
        {
            // حساب‌های پیش‌فرض حسابداری کاربر برای ثبت پیش‌پرداخت به‌کار می‌روند.
            var account =
                await _accountingDefaults.GetContextAsync(Uid(), AccountingDocKind.General);
            // The account context is handed to the service together with the request and the user
            // id.
            var id = await _affairs.CreateAdvanceAsync(req, Uid(), account);
            return Ok(new { id, message = Messages.AdvanceSaved });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpPost("advances/{id:int}/cancel")]
    public async Task<IActionResult> CancelAdvance(
        int id, [FromServices] AuditLogService audit)
    {
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.Delete);
        try
        {
            // Cancelling returns personSide, amount, date and staffId, which feed both the audit
            // record and the reply message.
            var (personSide, amount, date, staffId) = await _affairs.CancelAdvanceAsync(id, Uid());
            // SafeLogAsync records the cancellation as a delete of an Advance entity keyed by the
            // id. The returned values are logged as an object, and the notes join the cancelled
            // message with a summary that shows the amount via N0 with thousands separators.
            await audit.SafeLogAsync(AuditLogService.ActionDelete,
                AuditLogService.EntityTypes.Advance,
                id.ToString(),
                $@"تعریف مالی پیش‌پرداخت {id}",
                null,
                new { PersonSide = personSide, Amount = amount, Date = date.ToString(LedgerDocDates.Display), StaffId = staffId },
                notes: Messages.AdvanceCancelled + " " + $"برگشت مقابل پیش‌پرداخت #{personSide} ({amount:N0} ریال) پرسنل {staffId} — {date.ToString(LedgerDocDates.Display)}");
            // The reply embeds the advance date in LedgerDocDates.Display format.
            return Ok(new { message = string.Format(Messages.AdvanceReverseFormat, date.ToString(LedgerDocDates.Display)) });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    [HttpDelete("advances/{id:int}")]
    public async Task<IActionResult> DeleteAdvance(int id)
    {
        // Delete checks the same Delete column as cancel, but this action writes no audit entry.
        await _permissions.EnsureAsync(Uid(), FormName, PermissionColumns.Delete);
        try
        {
            await _affairs.DeleteAdvanceAsync(id);
            return Ok(new { message = Messages.AdvanceDeleted });
        }
        catch (InvalidOperationException ex)
        {
            return BadRequest(new { message = ex.Message });
        }
    }

    /// <summary>
    /// Reads the user id from the current HttpContext through PermissionService; callers invoke it
    /// again at each use instead of caching it.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);
}
