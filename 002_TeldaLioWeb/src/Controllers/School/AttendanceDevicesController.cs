/*
 * Exposes an HTTP API for registering attendance devices, testing their connections, setting the
 * rules for who may clock on them, and enrolling staff faces, cards and fingers. Each action runs
 * the permission check on the Form key first. Actions that reach a device go through Guard, so a
 * credential rejection marks the stored device as blocked. After each write to stored devices, the
 * controller calls _sync.Reload, and it calls _sync.Kick(id) when one device needs a sync. Test
 * and ProbeLiveAsync check a device step by step and report each result, and Shape merges a stored
 * row with its runtime state for the client.
 */
using TeldaLio.Web.Data;
using TeldaLio.Web.Filters;
using TeldaLio.Web.Services;
using TeldaLio.Web.Services.Devices;
using TeldaLio.Web.Services.Settings;
using Microsoft.AspNetCore.Mvc;

namespace TeldaLio.Web.Controllers.School;

/// <summary>Management API for attendance devices.</summary>
[ApiController]
[Route("api/school/attendance-devices")]
[RequireFeature("Staff")]
public sealed class AttendanceDevicesController : ControllerBase
{
    /// <summary>
    /// Holds the stored device rows. Also supplies adapters, connection data and validation of host
    /// names.
    /// </summary>
    private readonly DeviceRegistryService _registry;
    /// <summary>
    /// Handles staff allow-lists and templates (face, card, finger) on a given device.
    /// </summary>
    private readonly DeviceEnrollmentService _enrollment;
    /// <summary>
    /// Background sync service: gives per-device runtime state and is told by Reload and Kick when
    /// stored data or a device needs attention.
    /// </summary>
    private readonly DeviceSyncService _sync;
    private readonly PermissionService _permissions;
    /// <summary>
    /// Audit records are written only after the main operation has returned.
    /// </summary>
    private readonly AuditLogService _audit;

    /// <summary>
    /// Serves both as the permission form key for every action and as the target name in every
    /// audit entry written here.
    /// </summary>
    private const string Form = "School.AttendanceDevices";

    public AttendanceDevicesController(DeviceRegistryService registry, DeviceEnrollmentService enrollment, DeviceSyncService sync, PermissionService permissions, AuditLogService audit)
    {
        _registry = registry;
        _enrollment = enrollment;
        _sync = sync;
        _permissions = permissions;
        _audit = audit;
    }

    [HttpGet("permissions")]
    public async Task<IActionResult> GetPermissions()
    {
        // Returns the caller's whole permission set for this form, so the client can decide which
        // actions to show.
        var set = await _permissions.GetPermissionsAsync(Uid(), Form);
        return Ok(set);
    }

    [HttpGet]
    public async Task<IActionResult> List()
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.View);
        var list = await _registry.ListAsync();
        // Each row is paired with its runtime state; Shape gives a null runtime when the sync
        // service has none for that id.
        return Ok(list.Select(d => Shape(d, _sync.GetRuntime(d.DeviceID))));
    }

    [HttpGet("{id:int}")]
    public async Task<IActionResult> Get(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.View);
        var d = await _registry.GetAsync(id);
        // A missing id gives 404 with a message, not an exception.
        return d != null ? Ok(Shape(d, _sync.GetRuntime(id))) : NotFound(new { message = "موردی با این شناسه پیدا نشد." });
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveDeviceRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        var id = await _registry.CreateAsync(req, Uid());
        // The password is left out of the audit payload; only name, host, port and user name are
        // recorded.
        await _audit.SafeLogAsync(AuditActions.Create, Form, id.ToString(), req.Host, null, new { req.DeviceName, req.Host, req.Port, req.UserName });
        // Called after the new row is stored, so the sync service sees the new device.
        _sync.Reload();
        return Ok(new { deviceID = id, message = "دستگاه جدید ثبت شد و چک‌کردن ارتباط به‌زودی انجام می‌شود" });
    }

    [HttpPut("{id:int}")]
    public async Task<IActionResult> Update(int id, [FromBody] SaveDeviceRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        await _registry.UpdateAsync(id, req, Uid());
        // The audit entry records only whether a password was sent (PasswordSet), never the
        // password itself.
        await _audit.SafeLogAsync(AuditActions.Update, Form, id.ToString(), req.Host, null, new { req.DeviceName, req.Host, req.Port, req.UserName, req.IsEnabled, PasswordSet = !string.IsNullOrEmpty(req.Password) });
        _sync.Reload();
        return Ok(new { message = "مشخصات دستگاه به‌روز شد" });
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Delete);
        // The row is loaded before deleting so its name, host, port and serial can go into the
        // audit entry as old values. A missing id throws here, before any delete.
        var d = await _registry.GetAsync(id) ?? throw new InvalidOperationException("موردی با این شناسه پیدا نشد.");
        await _registry.DeleteAsync(id);
        await _audit.SafeLogAsync(AuditActions.Delete, Form, id.ToString(), d.Host, new { d.DeviceName, d.Host, d.Port, d.SerialNo }, null, Persian.Deleted, Persian.RecordRemoved);
        _sync.Reload();
        return Ok(new { message = "دستگاه حذف شد. سابقهٔ رخدادهایی که قبلاً گرفته شده از بین نمی‌رود" });
    }

    // ---------------- connection test ----------------

    [HttpPost("test")]
    public async Task<IActionResult> Test([FromBody] TestDeviceRequest req, CancellationToken ct)
    {
        // Needs Edit rather than View, because a test opens a real session to the device with
        // credentials.
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);

        DeviceConnection conn;
        // Two ways to get a connection. If a password is sent, the connection is built from the
        // request alone, and any stored row is ignored. Otherwise a stored device id is required
        // and its saved credentials are used.
        if (!string.IsNullOrEmpty(req.Password))
        {
            // A null host becomes empty and is trimmed before validation, so an empty or
            // whitespace host fails IsValidHost.
            var host = (req.Host ?? "").Trim();
            if (!DeviceRegistryService.IsValidHost(host)) return BadRequest(new { message = "نشانی دستگاه معتبر نیست" });
            // A missing DeviceID becomes 0. A port outside 1..65535 (or null) falls back to 80, so
            // port 0 or 70000 gives 80. A blank user name falls back to "admin".
            conn = new DeviceConnection(req.DeviceID ?? 0, "Hikvision", host,
                req.Port is > 0 and <= 65535 ? req.Port : 80, req.UseHttps,
                string.IsNullOrWhiteSpace(req.UserName) ? "admin" : req.UserName!.Trim(), req.Password);
        }
        else if (req.DeviceID is > 0)
        {
            // LoadConnectionAsync returns either a connection with its row, or an error message; a
            // null connection or row is reported as 400 with that message or a default one.
            var (c, row, error) = await _registry.LoadConnectionAsync(req.DeviceID.Value);
            if (c == null || row == null) return BadRequest(new { message = error ?? "نشانی و نام کاربری دستگاه را وارد کنید" });
            // A device already marked auth-blocked is not contacted, so stored credentials that
            // were rejected are not retried until the password is changed.
            if (row.AuthBlocked) return BadRequest(new { message = "این دستگاه قفل امنیتی دارد. گذرواژه را اصلاح کنید تا دوباره امتحان شود" });
            conn = c;
        }
        else return BadRequest(new { message = "نشانی و نام کاربری دستگاه را وارد کنید" });

        // Collects one entry per check. On a DeviceException the collected entries are still
        // returned with the failing step appended.
        var steps = new List<object>();
        // The adapter is disposed when the method returns, on both the success and the error path.
        using var adapter = DeviceRegistryService.CreateAdapter(conn);
        try
        {
            var identity = await adapter.GetIdentityAsync(ct);
            steps.Add(new { name = "شناسایی دستگاه", ok = true, detail = $"مدل: {identity.Model} — سریال: {identity.SerialNo} — نسخهٔ نرم‌افزار: {identity.Firmware}" });

            var clock = await adapter.GetClockAsync(ct);
            // Positive drift means the device is ahead of the server. For example, device 10:01:30
            // against server 10:00:00 gives +90 seconds, which fails the 60-second limit. A device
            // at 09:59:20 gives -40, which passes.
            var drift = Math.Round((clock.WallTime - DateTime.Now).TotalSeconds);
            steps.Add(new
            {
                name = "ساعت دستگاه",
                ok = Math.Abs(drift) <= 60,
                detail = Math.Abs(drift) <= 60
                    ? $"ساعت دستگاه با سرور هماهنگ است ({clock.WallTime.ToString(Persian.DateTime)})"
                    : $"ساعت دستگاه با سرور اختلاف دارد: {(drift > 0 ? "جلوتر" : "عقب‌تر")} {Math.Abs(drift).ToString(Persian.Fa)} ثانیه"
            });

            // Counts users with at least one face, finger or card separately, so one user can
            // appear in several of the three counts.
            var users = await adapter.ListUsersAsync(ct);
            steps.Add(new
            {
                name = "کاربران ثبت‌شده",
                ok = true,
                detail = $"در مجموع {users.Count} کاربر (چهره: {users.Count(u => u.FaceCount > 0)} / اثر انگشت: {users.Count(u => u.FingerCount > 0)} / کارت: {users.Count(u => u.CardCount > 0)})"
            });

            // The start is midnight six days back, so the window spans today plus the six days
            // before it (seven calendar days). The end is ten minutes past now, so events stamped
            // slightly ahead of the server are still included.
            var events = await adapter.FetchEventsAsync(DateTime.Today.AddDays(-6), DateTime.Now.AddMinutes(10), ct);
            // Parses the request's accepted minor codes; the same set decides both the per-group
            // recorded flag and the attendance count.
            var accepted = HikvisionEventCodes.ParseAccepted(req.AcceptMinors);
            // Groups events by (major, minor) pair and sorts groups by count, largest first.
            // recorded is true only for the access major code with an accepted minor. hasStaff
            // counts events in the group that carry an employee number.
            var breakdown = events
                .GroupBy(e => (e.Major, e.Minor))
                .Select(g => new
                {
                    major = g.Key.Major,
                    minor = g.Key.Minor,
                    count = g.Count(),
                    meaning = HikvisionEventCodes.Describe(g.Key.Major, g.Key.Minor),
                    hasStaff = g.Count(e => !string.IsNullOrWhiteSpace(e.EmployeeNo)),
                    recorded = g.Key.Major == HikvisionEventCodes.MajorAccess && accepted.Contains(g.Key.Minor)
                })
                .OrderByDescending(x => x.count).ToList();
            // The attendance count uses IsAttendance per event, which can differ from the sum of
            // recorded groups.
            steps.Add(new
            {
                name = "سابقه‌ٔ هفت روز گذشتهٔ دستگاه",
                ok = true,
                detail = $"تعداد: {events.Count} رخداد — {events.Count(e => HikvisionEventCodes.IsAttendance(e, accepted))} تردد واقعی",
                breakdown
            });

            // Live channel: subscribe briefly to see whether events arrive from the device.
            var liveProbe = await ProbeLiveAsync(adapter, ct);
            // ProbeLiveAsync returns null both when a signal arrives and when the window passes
            // quietly, so this step fails only on a device error message.
            steps.Add(new { name = "مجرای رخدادهای زنده", ok = liveProbe == null, detail = liveProbe ?? "رخدادها به‌صورت زنده از دستگاه دریافت می‌شوند" });

            // The drift is also returned as a number so the client can show it apart from the text
            // detail.
            return Ok(new { success = true, identity, clockDriftSeconds = drift, steps });
        }
        catch (DeviceException ex)
        {
            // A DeviceException from any step stops the remaining steps. The response is still 200
            // with success false, plus the error kind and whether it blocks credentials. Unlike
            // Guard, nothing is written to the stored device here.
            steps.Add(new { name = "تماس با دستگاه", ok = false, detail = ex.Message, kind = ex.Kind.ToString() });
            return Ok(new { success = false, steps, message = ex.Message, blocked = ex.BlocksCredentials });
        }
    }

    /// <summary>Opens the adapter's event stream for a few seconds. Returns null when a signal arrived or when the
    /// window elapsed quietly; a device error that does not block credentials is returned as its message.</summary>
    private static async Task<string?> ProbeLiveAsync(IAttendanceDeviceAdapter adapter, CancellationToken ct)
    {
        // Linked to the request token, so either the 4-second window or the client leaving cancels
        // the stream.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            // Stops at the first item. If the stream ends without yielding, the loop exits and
            // null is returned as well.
            await foreach (var _ in adapter.WatchAsync(window.Token)) break; // any signal proves the channel opened
            return null;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter only matches when the caller did not cancel. If the request itself was
            // aborted, the cancellation is rethrown to the caller.
            return null; // window elapsed, nothing arrived
        }
        catch (DeviceException ex) when (!ex.BlocksCredentials)
        {
            // A credential-blocking DeviceException is not caught here; it reaches the catch in
            // Test and ends the whole test as failed.
            return ex.Message;
        }
    }

    // ---------------- operations the office can trigger ----------------

    [HttpPost("{id:int}/sync")]
    public async Task<IActionResult> SyncNow(int id)
    {
        // Only View is needed, because a sync only reads from the device in the background and
        // changes no settings here.
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.View);
        _sync.Kick(id);
        return Ok(new { message = "همگام‌سازی در پس‌زمینه آغاز شد. نتیجهٔ آن در کارت دستگاه نمایش داده می‌شود" });
    }

    [HttpPost("{id:int}/clock")]
    public async Task<IActionResult> SyncClock(int id, CancellationToken ct)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        // The adapter is disposed at the end of the using block, before the audit write.
        var (adapter, _) = await _registry.OpenAdapterAsync(id);
        using (adapter)
        {
            // now is captured once, so the time sent and the UTC offset computed for it describe
            // the same instant, even across a daylight-saving change.
            var now = DateTime.Now;
            await Guard(id, () => adapter.SetClockAsync(now, TimeZoneInfo.Local.GetUtcOffset(now), ct));
        }
        await _audit.SafeLogAsync(AuditActions.SettingsChanged, Form, id.ToString(), null, null, null, Persian.Other, $"هماهنگ‌سازی ساعت دستگاه با سرور — {System.DateTime.Now.ToString(Persian.DateTime)}");
        return Ok(new { message = "ساعت دستگاه به ساعت سرور تنظیم شد" });
    }

    /// <summary>Re-reads the punches the device still holds from the given date onwards. The date must lie within
    /// the last two years and not after today.</summary>
    [HttpPost("{id:int}/import-history")]
    public async Task<IActionResult> ImportHistory(int id, [FromBody] ImportHistoryRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);

        // Both ends are checked against today's date. For example, a date exactly two years back
        // is accepted, one day earlier is rejected, and tomorrow is rejected.
        if (req.From > DateTime.Today || req.From < DateTime.Today.AddYears(-2))
            return BadRequest(new { message = "تاریخ واردسازی باید در بازهٔ دو سال گذشته باشد" });

        // The rewind is awaited before Kick, so the kicked sync starts after the stored position
        // has been moved back.
        await _registry.RewindAsync(id, req.From);
        _sync.Kick(id);

        await _audit.SafeLogAsync(AuditActions.Other, Form, id.ToString(), null, null, null, Persian.Other, $"درخواست واردسازی سابقهٔ دستگاه از {req.From.ToString(Persian.Date)}");
        return Ok(new { message = $"واردسازی از {req.From.ToString(Persian.Date)} آغاز شد. دستگاه تردد بازهٔ هشت‌گانه را در پس‌زمینه بازخوانی می‌کند؛ رکوردهایی را که قبلاً داشته دوباره ایجاد نمی‌کند" });
    }

    /// <summary>Clears the device's cached identity so the next contact reads it afresh. When the device was recorded
    /// as replaced, its staff, cards and faces are queued to be sent to it again.</summary>
    [HttpPost("{id:int}/reset-identity")]
    public async Task<IActionResult> ResetIdentity(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        // Read before ResetIdentityAsync runs. A device with no runtime entry counts as not
        // replaced.
        var replaced = _sync.GetRuntime(id)?.State == DeviceState.Replaced;
        await _registry.ResetIdentityAsync(id);

        // The re-push is queued only for a replaced device. Otherwise all five counts are zero,
        // and the message and audit text show zeros.
        var (persons, cards, faces, facesMissing, fingerStaff) = replaced ? await _enrollment.QueueReplacementRepushAsync(id) : (0, 0, 0, 0, 0);

        await _audit.SafeLogAsync(AuditActions.Other, Form, id.ToString(), null, null, null, Persian.Deleted,
            $"درخواست بازشناسایی هویت دستگاه — پاکسازی هشدار جایگزینی و برنامه‌ریزی ارسال مجدد {persons} نفر، {cards} کارت، {faces} چهره ({facesMissing} چهرهٔ بدون تصویر) و {fingerStaff} اثر انگشت کارکنان");
        // Reload follows the identity reset so the sync service sees the cleared row, then Kick
        // asks for contact with this device.
        _sync.Reload();
        _sync.Kick(id);

        // Three outcomes: replaced with staff to re-send, replaced with nobody to re-send (persons
        // is 0), or not replaced, which only re-reads identity.
        var message = replaced
            ? (persons == 0 ? "دستگاه جایگزین شد اما در حال حاضر کارکنانی برای ارسال مجدد وجود ندارند"
                : $"ارسال مجدد به سخت‌افزار جایگزین شده برنامه‌ریزی شد: {persons} نفر، {cards} کارت و {faces} چهرهٔ موجود" + "؛ ارسال در پس‌زمینه انجام می‌شود")
            : "اطلاعات دستگاه از نو خوانده می‌شود";

        // Faces whose photo is missing on this server cannot be sent again.
        if (facesMissing > 0) message += $" {facesMissing} تصویر چهره در این سرور موجود نیست و باید از پایگاه دادهٔ پشتیبان بازیابی شود";
        // Finger templates are not sent again and must be enrolled on the device itself.
        if (fingerStaff > 0) message += $" اثر انگشت {fingerStaff} کارمند شامل این بازشناسایی نمی‌شود و باید دوباره از خود دستگاه ثبت شود";

        // The counts are returned separately so the client can show them apart from the text.
        return Ok(new { message, persons, cards, faces, facesMissing, fingerStaff });
    }

    // ---------------- who is allowed to clock at this device ----------------

    [HttpGet("rules")]
    public async Task<IActionResult> GetRules([FromServices] MelroliaConnectionFactory db)
    {
        // Rules are global settings, read straight from the database rather than through the
        // registry.
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.View);
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        return Ok(await AttendanceRules.LoadAsync(conn));
    }

    [HttpPut("rules")]
    public async Task<IActionResult> SaveRules([FromBody] AttendanceRules req, [FromServices] MelroliaConnectionFactory db)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        // Duplicate window ranges from 0 to 3600 seconds and the out gap from 0 to 720 minutes,
        // both ends included; for example 3600 passes and 3601 is rejected.
        if (req.DuplicatePunchSeconds is < 0 or > 3600) return BadRequest(new { message = "بازهٔ بی‌اثر کردن تردد تکراری باید بین صفر و یک ساعت باشد" });
        if (req.MinOutGapMinutes is < 0 or > 720) return BadRequest(new { message = "فاصلهٔ ثبت خروج باید بین صفر و دوازده ساعت باشد" });

        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        // The current rules are loaded before writing, so the audit entry can record old and new
        // values side by side.
        var old = await AttendanceRules.LoadAsync(conn);

        // Each rule is one row in tblSetting, keyed by its setting key and stored as text with
        // type "Int".
        foreach (var (key, value, valueType) in new[]
        {
            (AttendanceRules.Keys.DuplicateWindowSeconds, req.DuplicatePunchSeconds, "Int"),
            (AttendanceRules.Keys.MinOutGapMinutes, req.MinOutGapMinutes, "Int"),
        })
        {
            // An upsert (MySQL-style ON DUPLICATE KEY UPDATE): a new key gets the user as both
            // creator and modifier, while an existing key keeps its CreatedBy and only updates
            // value, type and modifier.
            await using var cmd = conn.CreateCommand(
                @"INSERT INTO tblSetting (SettingKey, SettingValue, ValueType, CreatedBy, ModifiedBy)
                  VALUES (@k, @v, @t, @u, @u)
                  ON DUPLICATE KEY UPDATE SettingValue = @v, ValueType = @t, ModifiedBy = @u;");
            cmd.Parameters.AddWithValue("@k", key);
            // The integer is stored as its string form; ValueType records how it is meant to be
            // read back.
            cmd.Parameters.AddWithValue("@v", value.ToString());
            cmd.Parameters.AddWithValue("@t", valueType);
            cmd.Parameters.AddWithValue("@u", Uid());
            await cmd.ExecuteNonQueryAsync();
        }
        // The settings change has no single record id, so the audit id is null.
        await _audit.SafeLogAsync(AuditActions.SettingsChanged, Form, null, null, old, req, Persian.Other,
            $"بازهٔ بی‌اثر کردن تردد تکراری: {req.DuplicatePunchSeconds} ثانیه، فاصلهٔ خروج: {req.MinOutGapMinutes} دقیقه");
        return Ok(new { message = "قواعد تردد ذخیره شد و بر دستگاه‌های دارای قاعدهٔ اختصاصی خود اعمال نمی‌شود. فاصلهٔ خروج بدون کار نیمه‌وقت هر روز از صفر بازشماری می‌شود — یک زوج ورود و خروج مجزا در پایان روز «حاضر» می‌شود، نه دو حضور مصنوعی" });
    }

    // ---------------- people allowed to clock at THIS device ----------------

    [HttpGet("{id:int}/staff")]
    public async Task<IActionResult> GetStaff(int id)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.View);
        var list = await _enrollment.GetStaffStatusAsync(id);
        // Also returns users that exist only on the device, so the client can show them next to
        // the allow-listed staff.
        var onCardOnly = await _enrollment.GetDeviceOnlyUsersAsync(id);
        return Ok(new { staff = list, onCardOnly });
    }

    /// <summary>Allow-lists the given staff on this device (at most 2000 per request); ids that are zero or
    /// negative are skipped.</summary>
    [HttpPost("{id:int}/staff/enroll")]
    public async Task<IActionResult> Enroll(int id, [FromBody] StaffIdsRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        // A null list is treated as empty. Non-positive ids are dropped and duplicates removed
        // before the cap, so [3, 3, 0, -1, 5] becomes [3, 5].
        var ids = (req.StaffIds ?? []).Where(x => x > 0).Distinct().Take(2000).ToList();
        if (ids.Count == 0) return BadRequest(new { message = "هیچ کارمندی انتخاب نشده است" });

        // Best effort: refresh from the device first; a failure here does not stop the enrollment.
        try { await _enrollment.RefreshFromDeviceAsync(id, HttpContext.RequestAborted); }
        catch (Exception ex) when (ex is DeviceException or InvalidOperationException) { }

        // The count returned may be lower than ids.Count; the message reports added, not the
        // number requested.
        var added = await _enrollment.EnrollAsync(id, ids, Uid());
        _sync.Kick(id);
        return Ok(new { added, message = $"به {added} کارمند اجازهٔ تردد روی این دستگاه داده شد؛ کارت و چهرهٔ موجودشان به‌زودی ارسال می‌شود" });
    }

    [HttpPost("{id:int}/staff/remove")]
    public async Task<IActionResult> Remove(int id, [FromBody] StaffIdsRequest req)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        // Filtered like Enroll but with no 2000 cap and no empty check, so an empty list is passed
        // on to RemoveAsync.
        var ids = (req.StaffIds ?? []).Where(x => x > 0).Distinct().ToList();
        var removed = await _enrollment.RemoveAsync(id, ids);
        _sync.Kick(id);
        // The audit text lists the filtered ids, not the raw request.
        await _audit.SafeLogAsync(AuditActions.Delete, Form, id.ToString(), null, null, null, Persian.Other, "حذف از فهرست دستگاه — کارمندان: " + string.Join("، ", ids));
        return Ok(new { removed, message = $"تعداد {removed} کارمند از روی این دستگاه حذف شدند؛ کارت و چهرهٔ آنها به‌زودی از روی دستگاه پاک می‌شود" });
    }

    [HttpPost("{id:int}/staff/refresh")]
    public async Task<IActionResult> Refresh(int id, CancellationToken ct)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.View);
        // Runs under Guard, so a credential rejection during refresh marks the device blocked.
        var (users, missing, deviceOnly) = await Guard(id, () => _enrollment.RefreshFromDeviceAsync(id, ct));
        // Only users gone from the device start a sync.
        if (missing > 0) _sync.Kick(id);
        // The message grows by one sentence for each non-zero count; a zero count adds nothing.
        var message = $"روی دستگاه {users} کاربر ثبت است.";
        if (missing > 0) message += $" {missing} کاربر فهرست دیگر روی دستگاه نیست.";
        if (deviceOnly > 0) message += $" {deviceOnly} کاربر فقط روی دستگاه ثبت است.";
        return Ok(new { message });
    }

    // ---------------- per-staff templates ----------------

    [HttpPost("{id:int}/staff/{staffId:int}/face")]
    [RequestSizeLimit(400 * 1024)]
    public async Task<IActionResult> UploadFace(int id, int staffId, [FromForm] IFormFile? image, CancellationToken ct)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        // A missing file and an empty file are both rejected before anything is read.
        if (image == null || image.Length == 0) return BadRequest(new { message = "تصویر انتخاب نشده است" });
        using var ms = new MemoryStream();
        // The whole upload is buffered in memory, then ToArray gives the service a byte array.
        await image.CopyToAsync(ms, ct);
        await Guard(id, () => _enrollment.UploadFaceAsync(id, staffId, ms.ToArray(), ct));
        return Ok(new { message = "چهره روی دستگاه ثبت شد" });
    }

    [HttpPost("{id:int}/staff/{staffId:int}/card")]
    public async Task<IActionResult> SetCard(int id, int staffId, [FromBody] CardRequest req, CancellationToken ct)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        await Guard(id, () => _enrollment.SetCardAsync(id, staffId, req.CardNo, ct));
        return Ok(new { message = string.IsNullOrWhiteSpace(req.CardNo) ? "کارت از روی دستگاه حذف شد" : "کارت روی دستگاه ثبت شد" });
    }

    [HttpPost("{id:int}/staff/{staffId:int}/capture-finger")]
    public async Task<IActionResult> CaptureFinger(int id, int staffId, [FromBody] FingerRequest req, CancellationToken ct)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        await Guard(id, () => _enrollment.CaptureFingerAsync(id, staffId, req.FingerNo, ct));
        return Ok(new { message = "از دستگاه خواسته شد اثر انگشت را ثبت کند — انگشت را مطابق راهنمای روی دستگاه بفشارید" });
    }

    [HttpPost("{id:int}/staff/{staffId:int}/capture-face")]
    public async Task<IActionResult> CaptureFace(int id, int staffId, [FromBody] CaptureFaceRequest req,
        [FromServices] TeldaLio.Web.Services.StaffFileStore files, [FromServices] StaffCardService cards, CancellationToken ct)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        // The captured JPEG is returned whether or not it is saved as the profile photo.
        var jpeg = await Guard(id, () => _enrollment.CaptureFaceFromDeviceAsync(id, staffId, ct));

        string? photoPath = null;
        var message = "چهرهٔ گرفته‌شده ذخیره شد";
        // A null body counts as SavePhoto false.
        if (req?.SavePhoto ?? false)
        {
            // Changing the profile photo needs edit rights on the staff hardware form as well.
            if (await _permissions.HasPermissionAsync(Uid(), AppForms.StaffHardware, AppPermissions.Edit))
            {
                // The file is saved first and its path is then written to the staff record, so the
                // record points at a stored file.
                photoPath = await files.SavePhotoBytesAsync(staffId, jpeg);
                await cards.UpdatePhotoPathAsync(staffId, photoPath);
                message += "؛ عکس پروفایل کارمند هم ذخیره شد";
            }
            else message += "؛ تغییر عکس پروفایل اجازهٔ سطح دسترسی بیشتری می‌خواهد";
        }

        // The audit text mentions the profile photo only when one was saved, which photoPath being
        // non-null shows.
        await _audit.SafeLogAsync(AuditActions.Update, Form, id.ToString(), null, null, null, Persian.Other,
            $"کارمند {staffId}{(photoPath == null ? "" : " — چهره و عکس پروفایل از دستگاه")}");

        // Returned as a data-URL so the browser can show it without a second round-trip.
        return Ok(new { message, photoPath, photoDataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(jpeg) });
    }

    [HttpPost("{id:int}/staff/{staffId:int}/capture-card")]
    public async Task<IActionResult> CaptureCard(int id, int staffId, CancellationToken ct)
    {
        await _permissions.EnsureAsync(Uid(), Form, AppPermissions.Edit);
        // The card number read from the device goes into both the audit entry and the response.
        var card = await Guard(id, () => _enrollment.CaptureCardFromDeviceAsync(id, staffId, ct));
        await _audit.SafeLogAsync(AuditActions.Update, Form, id.ToString(), null, null, null, Persian.Other, $"کارمند {staffId} — شمارهٔ کارت از دستگاه: {card}");
        return Ok(new { cardNo = card, message = "شمارهٔ کارت از دستگاه خوانده شد: " + card + " (برای هر کارمند فقط یک شماره می‌پذیریم، بقیه آزاد شدند)" });
    }

    // ---------------- error funnel ----------------

    private async Task Guard(int id, Func<Task> op) => await Guard<object?>(id, async () => { await op(); return null; });

    /// <summary>Runs a device operation; when the device rejects the credentials, the device is marked as
    /// blocked with the error message, the sync loop is reloaded and the error is rethrown.</summary>
    private async Task<T> Guard<T>(int id, Func<Task<T>> op)
    {
        // Only credential-blocking DeviceExceptions are intercepted; every other exception passes
        // through unchanged.
        try { return await op(); }
        catch (DeviceException ex) when (ex.BlocksCredentials)
        {
            // The device is marked blocked before the rethrow. Test then refuses to try stored
            // credentials until they are corrected.
            await _registry.SetErrorAsync(id, ex.Message, authBlocked: true);
            _sync.Reload();
            // A bare throw keeps the original stack trace and exception for whatever handles it
            // upstream.
            throw;
        }
    }

    /// <summary>
    /// Builds the client view of a device. The password is never included, only HasPassword.
    /// </summary>
    private static object Shape(DeviceRow d, DeviceRuntime? rt) => new
    {
        d.DeviceID,
        d.DeviceName,
        d.Location,
        d.Vendor,
        d.Host,
        d.Port,
        d.UseHttps,
        d.UserName,
        d.HasPassword,
        d.Model,
        d.SerialNo,
        d.Firmware,
        d.MacAddress,
        d.IsEnabled,
        d.AutoSyncClock,
        d.PollMinutes,
        d.AcceptMinors,
        AcceptedCodes = string.Join("، ", HikvisionEventCodes.DefaultAcceptedMinors.OrderBy(x => x)),
        d.LastSeenAt,
        d.LastEventTime,
        d.LastSyncAt,
        d.LastError,
        d.LastErrorAt,
        d.AuthBlocked,
        d.Notes,
        d.CreatedAt,
        runtime = rt == null ? null : new
        {
            state = rt.State,
            message = rt.Message,
            rt.LiveChannel,
            rt.LiveChannelSupported,
            rt.LastContactAt,
            rt.LastFetchAt,
            rt.ClockDriftSeconds,
            rt.ClockCheckedAt,
            rt.LastClockFix,
            ingest = rt.LastIngest,
            rt.PendingSync,
        },
    };

    /// <summary>
    /// Resolves the current user from the request context; used for both permission checks and the
    /// creator or modifier fields.
    /// </summary>
    private int Uid() => _permissions.GetUserId(HttpContext);
}
