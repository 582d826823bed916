/*
 * Reads the daily staff-attendance board and the raw device punch feed from the database, and
 * returns them for display. GetDayAsync reads one row per staff member from attendance_board_day,
 * adds holiday and default-shift context, and takes the first 40 of the day's punches through
 * QueryPunchesAsync. GetPunchesAsync pages the same raw feed, and GetUnmatchedAsync lists device
 * events that were grouped as unmatched. Each public method opens its own connection from the
 * stored factory. QueryPunchesAsync runs a count and then a page query that share one WHERE
 * clause, and BindPunchFilters binds its parameters on both commands.
 */
using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Devices;

/// <summary>The daily staff-attendance board: every active staff member classified
/// for a day, plus the raw punch stream.</summary>
public sealed class StaffAttendanceBoardService
{
    // Backing field spelled out rather than MelroliaConnectionFactory db.
    private readonly MelroliaConnectionFactory _factory;
    /// <summary>
    /// Only stores the factory; no connection is opened until a method runs.
    /// </summary>
    public StaffAttendanceBoardService(MelroliaConnectionFactory db) => _factory = db;

    public async Task<object> GetDayAsync(DateTime date)
    {
        // Dropping the time of day makes @d match on_date and lets the punch query cover the whole
        // day, so 14:30 becomes that day's midnight.
        date = date.Date;
        await using var conn = _factory.CreateConnection();
        await conn.OpenAsync();

        // 1) classify every active staff member for the day
        var staff = new List<BoardStaffRow>();
        // Only staff with an attendance_board_day row for the date appear, because that table
        // drives the inner join; team and position are left joins, so a staff member without them
        // is still returned.
        await using (var cmd = conn.CreateCommand(
            "SELECT s.id AS staff_id, s.first_name, s.last_name, s.national_code, s.employee_no, "
          + "       st.name AS team, pos.name AS position, s.shift_name AS staff_shift, "
          + "       d.in_at, d.out_at, d.worked_min, d.device_status, "
          + "       d.on_leave, d.has_punch, d.late_min, d.early_min, d.late_grace_min, "
          + "       d.missing_checkout, d.pending_absence, d.technical_note, "
          + "       s.StaffCode, s.StaffType, s.JobTitle, s.PhotoPath, d.status, d.status_source, d.punch_count, d.punch_source "
          + "FROM attendance_board_day d "
          + "JOIN staff s ON s.id = d.staff_id "
          + "LEFT JOIN staff_teams st ON st.id = s.team_id "
          + "LEFT JOIN staff_positions pos ON pos.id = s.position_id "
          + "WHERE d.on_date = @d "
          + "ORDER BY s.last_name, s.first_name"))
        {
            cmd.Parameters.AddWithValue("@d", date);
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync())
            {
                // Flag columns arrive as integers and become booleans through != 0; status may be
                // null, and the counts below treat a null status as possibly absent.
                staff.Add(new BoardStaffRow(
                    r.Int("staff_id"), r.Text("StaffCode"), r.Text("first_name"),
                    r.Text("StaffType"), r.Text("JobTitle"),
                    r.TextOrNull("PhotoPath"), r.TextOrNull("status")!,
                    r.Text("status_source"),
                    r.Date("in_at"), r.Date("out_at"),
                    r.Int("punch_count"), r.Text("punch_source"),
                    r.Int("on_leave") != 0, r.Int("has_punch") != 0,
                    r.Int("late_min"), r.Int("early_min"), r.Int("late_grace_min"),
                    r.Int("missing_checkout") != 0, r.Int("pending_absence") != 0,
                    r.TextOrNull("staff_shift")));
            }
        }

        // 2) day context
        var holiday = await AttendanceCalendar.HolidayAsync(conn, date);
        var shift = await AttendanceCalendar.DefaultShiftAsync(conn);
        // A holiday takes precedence, so weekend is false on a holiday even if the shift does not
        // work that day, and it is also false when no default shift exists.
        var weekend = holiday is null && shift is not null && !shift.WorksOn(date);

        // 3) raw feed for the same day
        var (punches, _) = await QueryPunchesAsync(conn, date, date,
            staffId: null, deviceId: null, match: null, includeIgnored: false,
            offset: 0, limit: 40);

        // The counts can overlap: a late arrival can also be present. A staff member on leave with
        // no check-in and a null status counts as onLeave but not as absent, because absent
        // requires !OnLeave. Shift times use an escaped colon, as TimeSpan custom formats require.
        return new
        {
            date = date.ToString("yyyy-MM-dd"),
            holiday,
            weekend,
            shift = shift is null ? null : new
            {
                name = shift.ShiftName,
                start = shift.Start.ToString(@"hh\:mm"),
                end = shift.End.ToString(@"hh\:mm"),
            },
            counts = new
            {
                total = staff.Count,
                present = staff.Count(WorkDay.IsPresent),
                incomplete = staff.Count(WorkDay.IsIncomplete),
                onLeave = staff.Count(s => s.Status == "leave" || (s.OnLeave && !s.CheckInAt.HasValue)),
                absent = staff.Count(s => !s.CheckInAt.HasValue && (s.Status is null or "absent") && !s.OnLeave),
                notOnDevice = staff.Count(s => !s.OnDevice),
                late = staff.Count(s => s.LateMinutes > 0),
                earlyLeave = staff.Count(s => s.EarlyLeaveMinutes > 0),
                missingCheckout = staff.Count(s => s.MissingCheckout),
                pendingAbsence = staff.Count(s => s.PendingAbsence),
            },
            staff,
            punches,
        };
    }

    /// <summary>
    /// Pages the raw feed; a page below 1 becomes 1, and the page size is kept between 10 and 500.
    /// </summary>
    public async Task<(List<PunchRow> Rows, int Total)> GetPunchesAsync(
        DateTime from, DateTime to, int? staffId, int? deviceId, string? match,
        bool includeIgnored, int page, int pageSize)
    {
        await using var conn = _factory.CreateConnection();
        await conn.OpenAsync();
        pageSize = Math.Clamp(pageSize, 10, 500);
        page = Math.Max(1, page);
        // Offset is (page - 1) * pageSize, so page 3 with a requested size of 1000 clamps to 500
        // and skips 1000 rows.
        return await QueryPunchesAsync(conn, from, to, staffId, deviceId, match,
            includeIgnored, offset: (page - 1) * pageSize, limit: pageSize);
    }

    public async Task<List<UnmatchedGroup>> GetUnmatchedAsync()
    {
        await using var conn = _factory.CreateConnection();
        await conn.OpenAsync();
        // Groups also split on last_staff_id, and sum(cnt) adds the stored counts rather than
        // counting rows; the newest last_at comes first.
        await using var cmd = conn.CreateCommand(
            "SELECT last_staff_id, device_id, max(last_employee_no) AS last_employee_no, "
          + "       max(device_name) AS device_name, max(camera_ip) AS camera_ip, max(list_name) AS list_name, "
          + "       sum(cnt) AS occurrences, min(first_at) AS first_at, max(last_at) AS last_at "
          + "FROM staff_unmatched_events GROUP BY last_staff_id, device_id, last_employee_no "
          + "ORDER BY last_at DESC");
        await using var r = await cmd.ExecuteReaderAsync();
        var list = new List<UnmatchedGroup>();
        while (await r.ReadAsync())
        {
            // One entry per device and employee number that no staff member matched.
            list.Add(new UnmatchedGroup(
                r.Int("device_id"), r.TextOrNull("device_name"),
                r.TextOrNull("last_employee_no"), r.TextOrNull("list_name"),
                r.Int("occurrences"), r.DateVal("first_at"), r.DateVal("last_at")));
        }
        return list;
    }

    /// <summary>Shared raw-feed query. Ordered by event_time ASC, id ASC so a punch
    /// list reads chronologically.</summary>
    private static async Task<(List<PunchRow> Rows, int Total)> QueryPunchesAsync(
        DbConnection conn, DateTime from, DateTime to, int? staffId, int? deviceId,
        string? match, bool includeIgnored, int offset, int limit)
    {
        // The range is half-open, with @to exclusive. Ignored rows are dropped unless requested,
        // and rows with a null note are kept explicitly because <> against null is not true.
        // 'employee_no' picks the unmatched rows that still carry an employee number, so it is a
        // subset of 'unmatched'; a null match applies no match filter.
        var where =
            "WHERE e.event_time >= @from AND e.event_time < @to "
          + "  AND (@staff IS NULL OR e.last_staff_id = @staff) "
          + "  AND (@device IS NULL OR e.device_id = @device) "
          + "  AND (@includeIgnored OR e.attendance_note IS NULL OR e.attendance_note <> 'ignored') "
          + "  AND (@match IS NULL "
          + "    OR (e.last_staff_id IS NOT NULL AND @match = 'matched') "
          + "    OR (e.last_staff_id IS NULL AND @match = 'unmatched') "
          + "    OR (e.last_staff_id IS NULL AND e.last_employee_no IS NOT NULL AND @match = 'employee_no')) ";

        // Counts every filtered row regardless of LIMIT, so callers get the total for paging.
        await using var count = conn.CreateCommand(
            "SELECT count(1) FROM staff_attendance_events e " + where);
        BindPunchFilters(count, from, to, staffId, deviceId, match, includeIgnored);
        // Convert.ToInt32 accepts whatever integer type the provider returns for count(1).
        var total = Convert.ToInt32(await count.ExecuteScalarAsync());

        var rows = new List<PunchRow>();
        // Limit and offset are ints, so they are interpolated into the SQL directly; ordering by
        // id after event_time keeps equal timestamps in a fixed order across pages.
        await using var cmd = conn.CreateCommand(
            "SELECT e.id, e.last_staff_id, e.last_employee_no, s.first_name, s.last_name, "
          + "       s.id AS staff_id, t.name AS team, e.major_code, e.minor_code, "
          + "       e.device_name, e.camera_ip, e.event_time, e.attendance_note, "
          + "       e.source, e.matched_by_employee_no, e.major_event_type, e.list_name, "
          + "       e.match_reason, e.received_at, e.device_id, s.StaffCode, s.PhotoPath "
          + "FROM staff_attendance_events e"
          + " LEFT JOIN staff s ON s.id = e.last_staff_id"
          + " LEFT JOIN staff_teams t ON t.id = s.team_id "
          + where
          + " ORDER BY e.event_time ASC, e.id ASC"
          + $" LIMIT {limit} OFFSET {offset}");
        // Each command has its own parameter collection, so the filters are bound again.
        BindPunchFilters(cmd, from, to, staffId, deviceId, match, includeIgnored);
        await using (var r = await cmd.ExecuteReaderAsync())
        {
            while (await r.ReadAsync())
            {
                // Codes can be null, so each is checked with IsDBNull before it is read as an int.
                var major = r.IsDBNull(r.GetOrdinal("major_code")) ? (int?)null : r.Int("major_code");
                var minor = r.IsDBNull(r.GetOrdinal("minor_code")) ? (int?)null : r.Int("minor_code");
                var source = r.Text("source");
                var matchedStaffId = r.IsDBNull(r.GetOrdinal("last_staff_id")) ? (int?)null : r.Int("last_staff_id");
                var device = r.IsDBNull(r.GetOrdinal("device_id")) ? (int?)null : r.Int("device_id");
                // For QR punches, the employee number and the Hikvision event description are left
                // null. A row is marked included unless its note is exactly "ignored", so a null
                // note counts as included.
                rows.Add(new PunchRow(
                    r.Long("id"),
                    source,
                    device,
                    r.TextOrNull("device_name"),
                    source == DeviceEventSource.Qr ? null : r.TextOrNull("last_employee_no"),
                    matchedStaffId,
                    r.TextOrNull("first_name"),
                    r.TextOrNull("StaffCode"),
                    r.TextOrNull("PhotoPath"),
                    r.TextOrNull("list_name"),
                    r.DateVal("event_time"),
                    r.TextOrNull("major_event_type"),
                    r.TextOrNull("match_reason"),
                    r.TextOrNull("attendance_note") != "ignored",
                    major,
                    minor,
                    source == DeviceEventSource.Qr ? null : HikvisionEventCodes.Describe(major, minor),
                    null,
                    r.TextOrNull("attendance_note"),
                    r.DateVal("received_at")));
            }
        }
        return (rows, total);
    }

    /// <summary>Binds the raw-punch filters; a match value other than 'matched',
    /// 'unmatched' or 'employee_no' is bound as null.</summary>
    private static void BindPunchFilters(DbCommand c, DateTime from, DateTime to,
        int? staffId, int? deviceId, string? match, bool includeIgnored)
    {
        // Both ends are widened to whole days, so from and to on the same day give a window from
        // that midnight to the next, and any time on to is ignored.
        c.Parameters.AddWithValue("@from", from.Date);
        c.Parameters.AddWithValue("@to", to.Date.AddDays(1));
        c.Parameters.AddWithValue("@staff", staffId);
        c.Parameters.AddWithValue("@device", deviceId);
        // Any other match value is bound as null, which turns the match filter off instead of
        // matching nothing.
        c.Parameters.AddWithValue("@match", match is "matched" or "unmatched" or "employee_no" ? match : null);
        // Bound as 1 or 0 so the SQL can use it as a boolean term in the OR.
        c.Parameters.AddWithValue("@includeIgnored", includeIgnored ? 1 : 0);
    }
}
