using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Devices;

/// <summary>Where a raw staff punch came from.</summary>
public static class DeviceEventSource
{
    public const string Isapi = "isapi";
    public const string Qr = "qr";
}

/// <summary>What a QR punch turned out to be.</summary>
public static class StaffPunchDedup
{
    public const string TypeCheckIn = "check-in";
    public const string TypeCheckOut = "check-out";
    public const string TypePunchTooFast = "too-fast";
}

/// <summary>
/// Takes raw staff punches in — device log rows and QR punches — as rows of `attendance`
/// (manufacturer_id 55; MessageType 0 counts as attendance, 2 is kept but ignored), matches each
/// device employee number to a staff member through device_staff, and hands the touched days to
/// <see cref="StaffAttendanceDeriver"/>. The raw rows are never rewritten except to attach a staff
/// member to a punch that had none.
/// </summary>
public sealed class DeviceEventIngestor
{
    public const int StaffPunch = 55;
    private const int MessageAttendance = 0;
    private const int MessageIgnored = 2;

    private readonly MelroliaConnectionFactory _db;
    private readonly AttendanceLiveFeed _feed;

    public DeviceEventIngestor(MelroliaConnectionFactory db, AttendanceLiveFeed feed)
    {
        _db = db;
        _feed = feed;
    }

    /// <summary>Stores the events one device returned, links them to staff and derives the touched days.</summary>
    public async Task<IngestSummary> IngestDeviceEventsAsync(int deviceId, string deviceName,
        IReadOnlySet<int> accepted, IReadOnlyList<RawDeviceEvent> events, CancellationToken ct)
    {
        if (events.Count == 0) return IngestSummary.Empty;
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync(ct);

        var staffByEmp = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        await using (var cmd = conn.CreateCommand("SELECT SD_EmployeeNo, SD_Staff FROM device_staff WHERE SD_Device=@d"))
        {
            cmd.Parameters.AddWithValue("@d", deviceId);
            await using var r = await cmd.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) staffByEmp[r.GetString(0)] = r.GetInt32(1);
        }

        int fresh = 0, matched = 0, unmatched = 0, ignored = 0;
        var days = new HashSet<(int StaffId, DateTime Date)>();
        DateTime? newest = null;
        foreach (var e in events)
        {
            var isAttendance = HikvisionEventCodes.IsAttendance(e, accepted);
            int? staffId = e.EmployeeNo is { } no && staffByEmp.TryGetValue(no, out var sid) ? sid : null;
            if (newest is null || e.EventTime > newest) newest = e.EventTime;

            await using var ins = conn.CreateCommand("""
                INSERT IGNORE INTO attendance
                    (StaffID, device_id, punch_at, manufacturer_id, MessageType, last_employee_no, major_code, minor_code,
                     device_name, attendance_note, source, matched_by_employee_no, major_event_type, list_name,
                     match_reason, received_at)
                VALUES (@sid, @dev, @at, @m, @type, @emp, @major, @minor, @dname, @note, @src, @byEmp, @verify, @name,
                        @reason, NOW())
                """);
            ins.Parameters.AddWithValue("@sid", staffId);
            ins.Parameters.AddWithValue("@dev", deviceId.ToString());
            ins.Parameters.AddWithValue("@at", e.EventTime);
            ins.Parameters.AddWithValue("@m", StaffPunch);
            ins.Parameters.AddWithValue("@type", isAttendance ? MessageAttendance : MessageIgnored);
            ins.Parameters.AddWithValue("@emp", e.EmployeeNo);
            ins.Parameters.AddWithValue("@major", e.Major);
            ins.Parameters.AddWithValue("@minor", e.Minor);
            ins.Parameters.AddWithValue("@dname", deviceName);
            ins.Parameters.AddWithValue("@note", isAttendance ? null : "ignored");
            ins.Parameters.AddWithValue("@src", DeviceEventSource.Isapi);
            ins.Parameters.AddWithValue("@byEmp", staffId is null ? 0 : 1);
            ins.Parameters.AddWithValue("@verify", e.VerifyMode);
            ins.Parameters.AddWithValue("@name", e.Name);
            ins.Parameters.AddWithValue("@reason", staffId is null ? "employee-no-unknown" : "device_staff");
            // The unique key (device, employee no, time, major, minor) makes a re-read event a no-op.
            if (await ins.ExecuteNonQueryAsync(ct) == 0) continue;
            fresh++;

            if (!isAttendance) { ignored++; continue; }
            if (staffId is null) { unmatched++; continue; }
            matched++;
            days.Add((staffId.Value, e.EventTime.Date));
            _feed.Publish(new LivePunch(0, DeviceEventSource.Isapi, deviceId, deviceName, e.EmployeeNo, staffId, e.Name,
                null, null, e.EventTime, HikvisionEventCodes.VerifyMethod(e.Major, e.Minor), "matched", null, null, null, null));
        }

        // The device cursor moves before deriving, so the punches stay stored even when a derive fails.
        await using (var cmd = conn.CreateCommand(
            "UPDATE sch_devices SET LastEventTime=GREATEST(COALESCE(LastEventTime, @t), @t), LastSyncAt=NOW(), LastSeenAt=NOW() WHERE DeviceID=@d"))
        {
            cmd.Parameters.AddWithValue("@t", newest);
            cmd.Parameters.AddWithValue("@d", deviceId);
            await cmd.ExecuteNonQueryAsync(ct);
        }

        var derived = 0;
        if (days.Count > 0)
        {
            var cfg = await AttendanceSettings.LoadAsync(conn);
            foreach (var (staffId, date) in days.OrderBy(d => d.Date))
                if ((await StaffAttendanceDeriver.DeriveAsync(conn, staffId, date, cfg, null)).Applied) derived++;
        }
        return new IngestSummary(events.Count, fresh, matched, unmatched, ignored, derived);
    }

    /// <summary>
    /// One QR punch at the office: stored as a raw punch, then the day is derived. A punch inside the
    /// duplicate window of the previous one is refused as too fast.
    /// </summary>
    public async Task<(DerivedDay Day, string PunchType, string Message)> PunchQrAsync(int staffId, string fullName,
        string staffCode, string? photoPath, int userId, int academicYearId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        var cfg = await AttendanceSettings.LoadAsync(conn);
        var now = DateTime.Now;
        now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));

        await using (var last = conn.CreateCommand(
            "SELECT MAX(punch_at) FROM attendance WHERE StaffID=@s AND manufacturer_id=@m AND MessageType=@t AND punch_at >= @d"))
        {
            last.Parameters.AddWithValue("@s", staffId);
            last.Parameters.AddWithValue("@m", StaffPunch);
            last.Parameters.AddWithValue("@t", MessageAttendance);
            last.Parameters.AddWithValue("@d", now.Date);
            if (await last.ExecuteScalarAsync() is DateTime prev && (now - prev).TotalSeconds < cfg.DuplicatePunchSeconds)
                return (new DerivedDay(staffId, now.Date, false, "too-fast", null, null, 0, null), StaffPunchDedup.TypePunchTooFast,
                    $"{fullName}: punch repeated within {cfg.DuplicatePunchSeconds} s — ignored.");
        }

        await using (var ins = conn.CreateCommand("""
            INSERT INTO attendance (StaffID, device_id, punch_at, manufacturer_id, MessageType, last_employee_no,
                device_name, source, matched_by_employee_no, list_name, match_reason, received_at)
            VALUES (@s, 'QR', @at, @m, @t, @code, 'QR', @src, 0, @name, @reason, NOW())
            """))
        {
            ins.Parameters.AddWithValue("@s", staffId);
            ins.Parameters.AddWithValue("@at", now);
            ins.Parameters.AddWithValue("@m", StaffPunch);
            ins.Parameters.AddWithValue("@t", MessageAttendance);
            ins.Parameters.AddWithValue("@code", staffCode);
            ins.Parameters.AddWithValue("@src", DeviceEventSource.Qr);
            ins.Parameters.AddWithValue("@name", fullName);
            ins.Parameters.AddWithValue("@reason", $"qr by user {userId}");
            await ins.ExecuteNonQueryAsync();
        }

        var day = await StaffAttendanceDeriver.DeriveAsync(conn, staffId, now.Date, cfg, userId, academicYearId);
        var type = day.CheckOutAt is null ? StaffPunchDedup.TypeCheckIn : StaffPunchDedup.TypeCheckOut;
        _feed.Publish(new LivePunch(0, DeviceEventSource.Qr, null, "QR", staffCode, staffId, fullName, staffCode, photoPath,
            now, "QR", "matched", type, day.CheckInAt, day.CheckOutAt, day.SkipReason, day.LateMinutes, day.EarlyLeaveMinutes));
        var message = !day.Applied ? $"{fullName}: punch stored, day not updated ({day.SkipReason})."
            : type == StaffPunchDedup.TypeCheckIn ? $"{fullName}: check-in {day.CheckInAt:HH:mm}."
            : $"{fullName}: check-out {day.CheckOutAt:HH:mm}.";
        return (day, type, message);
    }

    /// <summary>
    /// Re-derives the days of [from, to] (never past today) that have punches or a stored day, for one
    /// staff member or for everyone; returns the days written.
    /// </summary>
    public async Task<int> RederiveAsync(DateTime from, DateTime to, int? staffId, int? userId)
        => (await RederiveDetailedAsync(from, to, staffId, userId)).Derived;

    /// <summary>As <see cref="RederiveAsync"/>, with the days the deriver skipped (closed year, posted payroll).</summary>
    public async Task<(int Derived, int Skipped)> RederiveDetailedAsync(DateTime from, DateTime to, int? staffId, int? userId)
    {
        from = from.Date;
        to = (to.Date > DateTime.Today ? DateTime.Today : to.Date);
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();

        var days = new List<(int StaffId, DateTime Date)>();
        await using (var cmd = conn.CreateCommand("""
            SELECT StaffID, DATE(punch_at) AS d FROM attendance
            WHERE manufacturer_id=@m AND StaffID IS NOT NULL AND (@s IS NULL OR StaffID=@s) AND punch_at >= @f AND punch_at < @t
            UNION
            SELECT staff_id, att_date FROM staff_attendance_day WHERE (@s IS NULL OR staff_id=@s) AND att_date BETWEEN @f AND @t
            ORDER BY 2, 1
            """))
        {
            cmd.Parameters.AddWithValue("@m", StaffPunch);
            cmd.Parameters.AddWithValue("@s", staffId);
            cmd.Parameters.AddWithValue("@f", from);
            cmd.Parameters.AddWithValue("@t", to.AddDays(1));
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) days.Add((r.GetInt32(0), r.GetDateTime(1)));
        }
        if (days.Count == 0) return (0, 0);

        var cfg = await AttendanceSettings.LoadAsync(conn);
        int derived = 0, skipped = 0;
        foreach (var (sid, d) in days)
            if ((await StaffAttendanceDeriver.DeriveAsync(conn, sid, d, cfg, userId)).Applied) derived++;
            else skipped++;
        return (derived, skipped);
    }

    /// <summary>
    /// Ties a device employee number that matched nobody to a staff member: the mapping is kept on
    /// device_staff for later punches, the unmatched punches get the staff member and their days are derived.
    /// </summary>
    public async Task<(int Events, int Days)> LinkAsync(int deviceId, string employeeNo, int staffId, int userId)
    {
        await using var conn = _db.CreateConnection();
        await conn.OpenAsync();
        await using (var map = conn.CreateCommand("""
            INSERT INTO device_staff (SD_Device, SD_Staff, SD_EmployeeNo, SD_Sync, SD_SyncedAt, SD_User)
            VALUES (@d, @s, @e, 'synced', NOW(6), @u)
            ON DUPLICATE KEY UPDATE SD_Staff=@s, SD_EmployeeNo=@e
            """))
        {
            map.Parameters.AddWithValue("@d", deviceId);
            map.Parameters.AddWithValue("@s", staffId);
            map.Parameters.AddWithValue("@e", employeeNo);
            map.Parameters.AddWithValue("@u", userId);
            await map.ExecuteNonQueryAsync();
        }

        var dates = new List<DateTime>();
        await using (var q = conn.CreateCommand(
            "SELECT DISTINCT DATE(punch_at) FROM attendance WHERE manufacturer_id=@m AND device_id=@d AND last_employee_no=@e AND StaffID IS NULL AND MessageType=@t"))
        {
            q.Parameters.AddWithValue("@m", StaffPunch);
            q.Parameters.AddWithValue("@d", deviceId.ToString());
            q.Parameters.AddWithValue("@e", employeeNo);
            q.Parameters.AddWithValue("@t", MessageAttendance);
            await using var r = await q.ExecuteReaderAsync();
            while (await r.ReadAsync()) dates.Add(r.GetDateTime(0));
        }

        int events;
        await using (var upd = conn.CreateCommand(
            "UPDATE attendance SET StaffID=@s, match_reason='linked' WHERE manufacturer_id=@m AND device_id=@d AND last_employee_no=@e AND StaffID IS NULL"))
        {
            upd.Parameters.AddWithValue("@s", staffId);
            upd.Parameters.AddWithValue("@m", StaffPunch);
            upd.Parameters.AddWithValue("@d", deviceId.ToString());
            upd.Parameters.AddWithValue("@e", employeeNo);
            events = await upd.ExecuteNonQueryAsync();
        }

        var days = 0;
        if (dates.Count > 0)
        {
            var cfg = await AttendanceSettings.LoadAsync(conn);
            foreach (var d in dates)
                if ((await StaffAttendanceDeriver.DeriveAsync(conn, staffId, d, cfg, userId)).Applied) days++;
        }
        return (events, days);
    }
}
