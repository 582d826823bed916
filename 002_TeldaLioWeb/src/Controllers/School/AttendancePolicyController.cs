using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Devices;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>
/// پیکربندی «موتور امتیاز حضور و غیاب» — سیاست، شیفت‌ها، تعطیلی‌ها،
/// مجوزهای زمانی و صف تأیید غیبت‌ها — و گزارش‌های آن.
/// </summary>
/// <remarks>
/// هر عمل نوشتنی که رکوردهای حضور/غیبت را تحت تأثیر می‌گیرد (تخصیص/حذف شیفت، تعطیلی،
/// مجوز زمانی) بلافاصله رویدادهای همان بازه را از نو روی موتور اجرا می‌کند
/// (<see cref="DeviceEventIngestor.RederiveAsync"/>)؛ بازهٔ بازمحاسبه به ۶۲ روز گذشته تا امروز
/// محدود است. نتیجه در پیام پاسخ گزارش می‌شود و هر عمل نوشتن در «ثبت فعالیت» ثبت می‌شود.
///
/// گزارش‌های زیر <c>reports/</c> فقط خواندنی‌اند: خلاصهٔ بازه، تایم‌شیت فردی، و نمای روزانه.
/// </remarks>
[ApiController]
[Route("api/school/attendance-policy")]
[RequireFeature("Staff")]
public sealed class AttendancePolicyController : ControllerBase
{
    /// <summary>کد فرم (برای مجوزها) و سقف بازهٔ بازمحاسبه به روز.</summary>
    private const string Form = "School.AttendancePolicy";

    /// <summary>
    /// Upper bound, in days before today, for every automatic recalculation in this controller.
    /// </summary>
    private const int MaxRecalcDays = 62;

    private readonly AttendancePolicyService _policy;
    private readonly AttendanceDayCloser _closer;
    private readonly DeviceEventIngestor _ingestor;
    private readonly StaffAttendanceReportService _reports;
    private readonly PermissionService _permissions;
    private readonly AuditLogService _audit;

    public AttendancePolicyController(
        AttendancePolicyService policy,
        AttendanceDayCloser closer,
        DeviceEventIngestor ingestor,
        StaffAttendanceReportService reports,
        PermissionService permissions,
        AuditLogService audit)
    {
        _policy = policy;
        _closer = closer;
        _ingestor = ingestor;
        _reports = reports;
        _permissions = permissions;
        _audit = audit;
    }

    // ════════════════════════════ مجوزها

    /// <summary>مجموعهٔ مجوزهای کاربر روی این فرم.</summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        var set = await _permissions.GetPermissionsAsync(Uid(), Form);
        return Ok(set);
    }

    /// <summary>
    /// آیا تغییر تنظیمات مالی فعال شود؟ کاربر باید روی این فرم مجوز ویرایش داشته باشد
    /// <b>و</b> روی فرم حساب‌های مالی هم مجوز ویرایش داشته باشد.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("money-permission")]
    public async Task<IActionResult> MoneyPermission()
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        // Edit rights on this form are checked first; the money form is only queried when that
        // passes, so enabled is the AND of both.
        var own = await _permissions.HasPermissionAsync(
            Uid(), Form, PermissionService.Edit);
        if (own)
            own = await CanEditMoneyAsync();
        return Ok(new { enabled = own });
    }

    /// <summary>مجوز ویرایش کاربر روی فرم حساب‌های مالی.</summary>
    private Task<bool> CanEditMoneyAsync() =>
        _permissions.HasPermissionAsync(
            Uid(),
            TeldaLio.Core.ValueObjects.FormCodes.MoneyAccounts,
            PermissionService.Edit);

    // ════════════════════════════ تنظیمات سیاست

    /// <summary>مقدارهای فعلی تنظیمات.</summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("settings")]
    public async Task<IActionResult> GetSettings()
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        var settings = await _policy.GetSettingsAsync();
        return Ok(settings);
    }

    /// <summary>ذخیرهٔ تنظیمات حضور — بدنه: جفت‌های کلید/مقدار. مجوز ویرایش حساب‌های مالی
    /// به سرویس داده می‌شود تا کنترل تغییر تنظیمات مالی سمت کارگزار انجام شود.</summary>
    [Microsoft.AspNetCore.Mvc.HttpPut("settings")]
    public async Task<IActionResult> SaveSettings([FromBody] Dictionary<string, string> values)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);

        // Settings are read before saving so the activity log holds both old and new values.
        var old = await _policy.GetSettingsAsync();
        // Whether money settings may change is passed to the service, so that limit is enforced on
        // the server, not by the client.
        var saved = await _policy.SaveSettingsAsync(
            values, Uid(), canEditMoney: await CanEditMoneyAsync());

        await _audit.SafeLogAsync(
            "school", "clsAttends", null, null,
            old, saved,
            GeneralStatusCodes.Active,
            "تنظیمات سیاست حضور و غیاب: " + string.Join(", ", values.Keys));

        return Ok(new
        {
            settings = saved,
            message = "تنظیمات ذخیره شد (نتیجاح الادخال).",
        });
    }

    // ════════════════════════════ شیفت‌ها

    /// <summary>فهرست همهٔ شیفت‌ها.</summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("shifts")]
    public async Task<IActionResult> Shifts()
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        var shifts = await _policy.ListShiftsAsync();
        return Ok(shifts);
    }

    /// <summary>افزودن شیفت.</summary>
    [Microsoft.AspNetCore.Mvc.HttpPost("shifts")]
    public async Task<IActionResult> CreateShift([FromBody] SaveShiftRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        var id = await _policy.SaveShiftAsync(null, req, Uid());

        await _audit.SafeLogAsync(
            "school", "sch_deviceshift", id.ToString(), req.ShiftName,
            null, req,
            GeneralStatusCodes.Active,
            null);

        return Ok(new { id, message = "شیفت افزوده شد (تمامی اطلاعات با موفقیت ثبت شد)." });
    }

    /// <summary>ویرایش یک شیفت.</summary>
    [Microsoft.AspNetCore.Mvc.HttpPut("shifts/{id:int}")]
    public async Task<IActionResult> UpdateShift(int id, [FromBody] SaveShiftRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        await _policy.SaveShiftAsync(id, req, Uid());

        await _audit.SafeLogAsync(
            "update", "sch_deviceshift", id.ToString(), req.ShiftName,
            null, req,
            GeneralStatusCodes.Active,
            null);

        return Ok(new { message = "تمامی اطلاعات با موفقیت ثبت شد." });
    }

    /// <summary>حذف یک شیفت؛ پیام نتیجه از سرویس می‌آید.</summary>
    [Microsoft.AspNetCore.Mvc.HttpDelete("shifts/{id:int}")]
    public async Task<IActionResult> DeleteShift(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Delete);
        var msg = await _policy.DeleteShiftAsync(id);
        await _audit.SafeLogAsync("delete", "sch_deviceshift", id.ToString(), null, null, null,
            GeneralStatusCodes.Active, msg);
        return Ok(new { message = msg });
    }

    // ════════════════════════════ تخصیص شیفت + تقویم

    /// <summary>فهرست تخصیص‌ها — پیش‌فرض فعال‌ها؛ <c>all=true</c> حذف‌شده‌ها هم.</summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("assignments")]
    public async Task<IActionResult> Assignments([Microsoft.AspNetCore.Mvc.FromQuery] bool all = false)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        var rows = await _policy.ListAssignmentsAsync(currentOnly: !all);
        return Ok(rows);
    }

    /// <summary>افزودن تخصیص شیفت به همکاران درخواست؛ سپس بازمحاسبهٔ فوری تاریخچهٔ همان
    /// بازه برای همان همکاران و بستن دوبارهٔ روزهای بستهٔ آن.</summary>
    [Microsoft.AspNetCore.Mvc.HttpPost("assignments")]
    public async Task<IActionResult> Assign([FromBody] AssignShiftRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        var assigned = await _policy.AssignAsync(req, Uid());
        // A missing ToDate means the assignment is open-ended, so recalculation runs up to today;
        // a null StaffIds becomes an empty list and recalculates nothing.
        var days = await RecalcAsync(req.FromDate, req.ToDate ?? DateTime.Today, (req.StaffIds ?? Array.Empty<int>()).Distinct().ToList());

        await _audit.SafeLogAsync(
            "submit", "sch_deviceshift", req.ShiftID.ToString(), null, null,
            req,
            GeneralStatusCodes.Active,
            $"{assigned} نفر از {req.FromDate:yyyy-MM-dd}" +
            (req.ToDate.HasValue ? $" تا {req.ToDate.Value:yyyy-MM-dd}" : ""));

        return Ok(new
        {
            assignedTo = assigned,
            message = $"شیفت برای {assigned} نفر لازم‌الجراء شد." +
                      (days > 0 ? $" ({days} روز تاریخچه بازمحاسبه شد.)" : ""),
        });
    }

    /// <summary>حذف تخصیص و بازمحاسبهٔ فوری بازهٔ تخصیص حذف‌شده برای همان همکار.</summary>
    [Microsoft.AspNetCore.Mvc.HttpDelete("assignments/{id:int}")]
    public async Task<IActionResult> Unassign(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        var (staffId, from, to) = await _policy.DeleteAssignmentAsync(id);
        // The assignment's own range is returned by the delete and reused here; a null end again
        // means through today.
        var days = await RecalcAsync(from, to ?? DateTime.Today, new[] { staffId });

        await _audit.SafeLogAsync(
            "delete", "sch_deviceshift", id.ToString(), null, null, null,
            GeneralStatusCodes.Active,
            $"همکار #{staffId}");

        return Ok(new { message = "تخصیص حذف شد." + (days > 0 ? $" ({days} روز تاریخچه بازمحاسبه شد.)" : "") });
    }

    /// <summary>فهرست تعطیلی‌ها؛ <c>year</c> خالی = همهٔ سال‌ها.</summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("holidays")]
    public async Task<IActionResult> Holidays([Microsoft.AspNetCore.Mvc.FromQuery] int? year)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        var rows = await _policy.ListHolidaysAsync(year);
        return Ok(rows);
    }

    /// <summary>افزودن تعطیلی (تکی یا مکرر) و بازمحاسبهٔ فوری بازهٔ آن.</summary>
    [Microsoft.AspNetCore.Mvc.HttpPost("holidays")]
    public async Task<IActionResult> CreateHoliday([FromBody] SaveHolidayRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        var id = await _policy.SaveHolidayAsync(null, req, Uid());
        var msg = await AfterHolidayChangeAsync(req.FromDate, req.ToDate, req.IsRecurring, removed: false);

        await _audit.SafeLogAsync(
            "insert", "sch_holiday", id.ToString(), req.HolidayName,
            null, req,
            GeneralStatusCodes.Active,
            null);

        return Ok(new { id, message = "تمامی اطلاعات با موفقیت ثبت شد." + msg });
    }

    /// <summary>ویرایش تعطیلی. بازمحاسبهٔ فوری هر دو بازه: بازهٔ قبل (آثار نسخهٔ قدیمی پاک
    /// شوند) و بازهٔ جدید.</summary>
    [Microsoft.AspNetCore.Mvc.HttpPut("holidays/{id:int}")]
    public async Task<IActionResult> UpdateHoliday(int id, [FromBody] SaveHolidayRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        // The old row is read before saving, because after SaveHolidayAsync its dates would no
        // longer describe the range to undo.
        var old = await _policy.GetHolidayAsync(id)
            ?? throw new InvalidOperationException("ردیف موردنظر یافت نشد.");
        await _policy.SaveHolidayAsync(id, req, Uid());
        // The old range is processed as removed before the new range as added, so days in both
        // ranges end with the holiday applied.
        var msg = await AfterHolidayChangeAsync(old.FromDate, old.ToDate, old.IsRecurring, removed: true);
        msg += await AfterHolidayChangeAsync(req.FromDate, req.ToDate, req.IsRecurring, removed: false);

        await _audit.SafeLogAsync(
            "update", "sch_holiday", id.ToString(), req.HolidayName,
            old, req,
            GeneralStatusCodes.Active,
            null);

        return Ok(new { message = "تمامی اطلاعات با موفقیت ثبت شد." + msg });
    }

    /// <summary>حذف تعطیلی و بازمحاسبهٔ فوری بازهٔ قدیمی آن.</summary>
    [Microsoft.AspNetCore.Mvc.HttpDelete("holidays/{id:int}")]
    public async Task<IActionResult> DeleteHoliday(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Delete);
        // The old row is fetched before deleting, since its range and recurrence are needed
        // afterwards for the recalculation.
        var old = await _policy.GetHolidayAsync(id)
            ?? throw new InvalidOperationException("ردیف موردنظر یافت نشد.");
        await _policy.DeleteHolidayAsync(id);
        var msg = await AfterHolidayChangeAsync(old.FromDate, old.ToDate, old.IsRecurring, removed: true);

        await _audit.SafeLogAsync("delete", "sch_holiday", id.ToString(), old.HolidayName, old, null,
            GeneralStatusCodes.Cancelled, null);

        return Ok(new { message = "حذف شد." + msg });
    }

    /// <summary>
    /// بازمحاسبهٔ هر نمونهٔ بازهٔ تعطیل (برای تعطیلی مکرر، هر سال) در محدودهٔ مجاز بازمحاسبه.
    /// افزودن: پاک‌کردن غیبت‌های ثبت‌شده در روزهای تعطیل و بازمحاسبهٔ بازه.
    /// حذف: بازمحاسبهٔ بازه و بستن دوبارهٔ روزهای بستهٔ آن.
    /// </summary>
    private async Task<string> AfterHolidayChangeAsync(
        DateTime from, DateTime to, bool recurring, bool removed)
    {
        var clamp = Clamp(DateTime.MinValue, DateTime.MaxValue);
        var cleared = 0;
        var derived = 0;
        var reclosed = 0;

        foreach (var (occFrom, occTo) in AttendanceCalendar.Occurrences(
            from, to, recurring, clamp.From, clamp.To))
        {
            // Each occurrence is clamped again; one lying wholly before the window or wholly after
            // today gives f > t and is skipped.
            var (f, t) = Clamp(occFrom, occTo);
            if (f > t) continue;

            // Adding a holiday clears absences already stored on its days before rederiving, so
            // that the rederive starts from records without those absences.
            if (!removed)
            {
                cleared += (await _policy.ClearAbsencesOnHolidaysAsync(f, t)).Count;
                // Only the count from the adding branch feeds the message; the removal branch
                // ignores the rederive count and reports reclosed days instead.
                derived += await _ingestor.RederiveAsync(f, t, null, Uid());
            }
            else
            {
                // On removal the closed days are read before rederiving, and closed days are
                // closed again so the rebuilt records regain their closed state.
                var closed = await _policy.ClosedDaysAsync(f, t);
                await _ingestor.RederiveAsync(f, t, null, Uid());
                foreach (var day in closed)
                    await _closer.CloseDayAsync(day, Uid(), force: true);
                reclosed += closed.Count;
            }
        }

        return removed
            ? (reclosed > 0
                ? $" ({reclosed} روز بستهٔ همین بازه بازمحاسبه و بستن آن تجدید شد.)" : "")
            : (cleared + derived > 0
                ? $" ({cleared} ثبت تعطیلی پاک و غیبت‌های بازه بازمحاسبه شد.)" : "");
    }

    // ════════════════════════════ مجوز زمانی

    /// <summary>فهرست مجوزهای زمانی؛ بازهٔ پیش‌فرض ۳۰ روز قبل تا ۳۰ روز بعد، همکار خالی = همه.</summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("time-permissions")]
    public async Task<IActionResult> TimePermissions(
        [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? from,
        [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? to,
        [Microsoft.AspNetCore.Mvc.FromQuery] int? staffId)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        // With no dates given, the list covers today minus 30 through today plus 30 days; a null
        // staffId lists everyone.
        var fromD = from ?? DateTime.Today.AddDays(-30);
        var toD = to ?? DateTime.Today.AddDays(30);
        var rows = await _policy.ListPermissionsAsync(fromD, toD, staffId);
        return Ok(rows);
    }

    /// <summary>افزودن مجوز زمانی و بازمحاسبهٔ فوری همان روزِ همکار.</summary>
    [Microsoft.AspNetCore.Mvc.HttpPost("time-permissions")]
    public async Task<IActionResult> AddTimePermission([FromBody] SaveTimePermissionRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Add);
        await _policy.AddPermissionAsync(req, Uid());
        // Only the single permission day for that one staff member is rederived; a date outside
        // the window is not clamped here.
        await _ingestor.RederiveAsync(req.PermDate, req.PermDate, req.StaffID, Uid());

        await _audit.SafeLogAsync(
            "submit", "sch_leafage", req.StaffID.ToString(), null,
            null, req,
            GeneralStatusCodes.Active,
            $"همکار #{req.StaffID} — {req.PermDate:yyyy-MM-dd} ساعت {req.FromTime}–{req.ToTime}");

        return Ok(new { message = "مجوز زمانی ثبت شد." });
    }

    /// <summary>حذف مجوز زمانی و بازمحاسبهٔ فوری همان روزِ همکار.</summary>
    [Microsoft.AspNetCore.Mvc.HttpDelete("time-permissions/{id:int}")]
    public async Task<IActionResult> DeleteTimePermission(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        // Staff and date come back from the delete, since the request carries only the row id.
        var (staffId, date) = await _policy.DeletePermissionAsync(id);
        await _ingestor.RederiveAsync(date, date, staffId, Uid());

        await _audit.SafeLogAsync(
            "delete", "sch_leafage", id.ToString(), null, null, null,
            GeneralStatusCodes.Active,
            $"همکار #{staffId} — {date:yyyy-MM-dd}");

        return Ok(new { message = "مجوز زمانی حذف شد." });
    }

    // ════════════════════════════ صف تأیید غیبت

    /// <summary>غیبت‌های منتظر تأیید.</summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("absences/pending")]
    public async Task<IActionResult> PendingAbsences()
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        var rows = await _policy.ListPendingAbsencesAsync();
        return Ok(rows);
    }

    /// <summary>تأیید یا رد گروهی غیبت‌ها
    /// (<see cref="AttendancePolicyService.DecideAbsencesAsync"/>)؛ حداکثر ۵۰۰۰ شناسه.</summary>
    [Microsoft.AspNetCore.Mvc.HttpPost("absences/decide")]
    public async Task<IActionResult> DecideAbsences([FromBody] DecideAbsencesRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        // Non-positive ids and duplicates are dropped and at most 5000 are kept; when nothing
        // remains the request is refused with 400.
        var ids = (req.Ids ?? Array.Empty<int>()).Where(x => x > 0).Distinct().Take(5000).ToList();
        if (ids.Count == 0)
            return BadRequest(new { message = "هیچ شناسه‌ای برای عمل داده نشده است." });

        var (done, skipped) = await _policy.DecideAbsencesAsync(ids, req.Approve, req.Note, Uid());

        await _audit.SafeLogAsync(
            req.Approve ? "approve" : "reject", "school_ActiveContract", null, null,
            null, null,
            req.Approve ? GeneralStatusCodes.Cancelled : GeneralStatusCodes.Active,
            $"{done} غیبت بازنگری شد" + (skipped.Count > 0 ? $"، بدون تغییر: {skipped.Count}" : ""));

        return Ok(new
        {
            done,
            skipped,
            message = (req.Approve ? $"غیبت‌های تأییدشده: {done}" : $"برگشت‌داده: {done}")
                      + (skipped.Count > 0 ? $"؛ بدون تغییر: {skipped.Count}." : "."),
        });
    }

    /// <summary>تاریخچهٔ بستن روزها در <c>days</c> روز اخیر (پیش‌فرض ۳۱).</summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("closures")]
    public async Task<IActionResult> Closures([Microsoft.AspNetCore.Mvc.FromQuery] int days = 31)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        var rows = await _policy.ListClosuresAsync(days);
        return Ok(rows);
    }

    /// <summary>
    /// بستن یک روز (<see cref="AttendanceDayCloser"/>)؛ بسته به حالت، ردیف‌ها «غایب» یا
    /// «منتظر تأیید» می‌شوند.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.HttpPost("closures/close")]
    public async Task<IActionResult> CloseDay([FromBody] CloseDayRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.Edit);
        var r = await _closer.CloseDayAsync(req.Date, Uid(), force: true);

        await _audit.SafeLogAsync(
            "close", "sch_breath", req.Date.ToString("yyyy-MM-dd"), req.Date.ToString("yyyy-MM-dd"),
            null,
            new
            {
                r.Derived,
                r.Absent,
                r.Pending,
                r.Mode,
                r.Note,
            },
            GeneralStatusCodes.Active,
            null);

        // The detailed message is used unless the closer returned a note and every count is zero,
        // in which case only the note is shown.
        var msg = r.Note == null || r.Derived != 0 || r.Absent != 0 || r.Pending != 0
            ? $"روز {r.Date:yyyy-MM-dd} بسته شد. {r.Derived} غیبت بازمحاسبه شد، " +
              (r.Mode == DayCloseResult.ModeAbsent ? $"{r.Absent} ردیف بدون اطلاع به «غایب» تبدیل شد" :
               r.Mode == DayCloseResult.ModePending ? $"{r.Pending} ردیف برای تأیید ثبت شد" :
               "no changes to records") + "."
            : $"روز {r.Date:yyyy-MM-dd} بسته شد. {r.Note}";

        return Ok(new { r, message = msg });
    }

    // ════════════════════════════ گزارش‌ها — فقط خواندنی

    /// <summary>
    /// خلاصهٔ بازه برای همکاران (یا یک همکار). بازهٔ وارونه یا بیش از ۳۶۶ روز ↪ <c>400</c>.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("reports/summary")]
    public async Task<IActionResult> Summary(
        [Microsoft.AspNetCore.Mvc.FromQuery] DateTime from,
        [Microsoft.AspNetCore.Mvc.FromQuery] DateTime to,
        [Microsoft.AspNetCore.Mvc.FromQuery] int? staffId)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        // The range is inclusive-checked by subtraction, so from 1 January to 2 January of the
        // next year (366 days) is still allowed.
        if (to < from || (to - from).TotalDays > 366d)
            return BadRequest(new { message = "بازهٔ گزارش باید حداکثر یک سال باشد." });

        var rows = await _reports.SummaryAsync(from, to, staffId);
        return Ok(rows);
    }

    /// <summary>
    /// تایم‌شیت فردی در بازه: اطلاعات همکار و ردیف هر روز. بازهٔ وارونه یا بیش از ۹۲ روز ↪ <c>400</c>.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("reports/timesheet")]
    public async Task<IActionResult> Timesheet(
        [Microsoft.AspNetCore.Mvc.FromQuery] int staffId,
        [Microsoft.AspNetCore.Mvc.FromQuery] DateTime from,
        [Microsoft.AspNetCore.Mvc.FromQuery] DateTime to)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        // Example: 1 January to 3 April is 92 days and passes; one more day gives 400.
        if (to < from || (to - from).TotalDays > 92d)
            return BadRequest(new { message = "بازه حداکثر 92 روز باشد." });

        var (worker, days) = await _reports.TimesheetAsync(staffId, from, to);
        return Ok(new { worker, days });
    }

    /// <summary>
    /// نمای روزانه: وضعیت همکاران در روز داده‌شده (پیش‌فرض امروز).
    /// </summary>
    [Microsoft.AspNetCore.Mvc.HttpGet("reports/daily")]
    public async Task<IActionResult> Daily(
        [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? date,
        [Microsoft.AspNetCore.Mvc.FromServices] StaffAttendanceBoardService board)
    {
        await _permissions.EnsureAsync(Uid(), Form, PermissionService.View);
        return Ok(await board.GetDayAsync(date ?? DateTime.Today));
    }

    // ════════════════════════════ کمکی‌ها

    /// <summary>بازمحاسبهٔ بازه برای همکاران داده‌شده و بستن دوبارهٔ روزهای بستهٔ آن؛
    /// تعداد بازمحاسبه‌شده‌ها را برمی‌گرداند.</summary>
    private async Task<int> RecalcAsync(DateTime from, DateTime to, IReadOnlyCollection<int> staffIds)
    {
        // An empty staff list or a range lying entirely outside the window returns 0 with no
        // rederive and no reclosing.
        var (f, t) = Clamp(from, to);
        if (f > t || staffIds.Count == 0)
            return 0;

        var total = 0;
        // Each staff member is rederived separately; a duplicate id would be rederived twice,
        // which Assign avoids with Distinct.
        foreach (var staffId in staffIds)
            total += await _ingestor.RederiveAsync(f, t, staffId, Uid());

        // Reclosing runs after all rederives, for every closed day in the range and not only for
        // the given staff.
        foreach (var day in await _policy.ClosedDaysAsync(f, t))
            await _closer.CloseDayAsync(day, Uid(), force: true);

        return total;
    }

    /// <summary>محدودکردن بازه به <see cref="MaxRecalcDays"/> روز گذشته تا امروز.</summary>
    private static (DateTime From, DateTime To) Clamp(DateTime from, DateTime to)
    {
        // Example: if today is 10 March, any from earlier than 7 January becomes 7 January (62
        // days back), and any to after 10 March becomes 10 March.
        var f = from.Date < DateTime.Today.AddDays(-MaxRecalcDays) ? DateTime.Today.AddDays(-MaxRecalcDays) : from.Date;
        var t = to.Date > DateTime.Today ? DateTime.Today : to.Date;
        return (f, t);
    }

    /// <summary>
    /// The user id is resolved from the current request each time it is needed.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);
}
