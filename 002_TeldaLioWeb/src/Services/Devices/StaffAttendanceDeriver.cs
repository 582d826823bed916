using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Derives one staff day's attendance from the raw device punches already in
/// `attendance`. The raw punches are read only here; they stay immutable as the
/// audit trail.
///
/// The deriver owns staff_attendance_day end to end: it SKIPS a protected day (no
/// academic year, a closed year, a month already posted to payroll) and otherwise
/// rewrites it as a whole — an upsert, so re-running always matches the raw punches.
/// A day without any kept punch is cleared instead.
/// </summary>
public static class StaffAttendanceDeriver
{
    public static async Task<DerivedDay> DeriveAsync(DbConnection conn, int staffId, DateTime date,
        AttendanceSettings cfg, int? userId, int? preferredYearId = null)
    {
        // Time of day is dropped so the date bounds the [date, date+1) punch query and matches
        // att_date keys.
        date = date.Date;

        // ── academic year ──
        var year = await ResolveYearAsync(conn, date, preferredYearId);
        if (year is null)                       return Skip(staffId, date, "academic-year-missing");
        if (year.Value.Closed)                  return Skip(staffId, date, "year-closed");
        // Both 'queued' and 'posted' sheets protect the month. The check is by calendar year and
        // month of the date, not by staff member.
        if (await IsPayrollPostedAsync(conn, date))
            return Skip(staffId, date, $"payroll already posted for {date:yyyy-MM} — manual edit only");

        // ── raw punches for the local calendar day (a midnight cross-punch is the next day) ──
        var punches = new List<(DateTime PunchAt, string DeviceId)>();
        await using (var cmd = conn.CreateCommand("""
            SELECT punch_at, device_id FROM attendance
            WHERE StaffID=@sid AND manufacturer_id=55 AND MessageType IN(0,1)
              AND punch_at >= @d AND punch_at < @next
            ORDER BY punch_at
            """))
        {
            cmd.Parameters.AddWithValue("@sid", staffId);
            cmd.Parameters.AddWithValue("@d", date);
            cmd.Parameters.AddWithValue("@next", date.AddDays(1));
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) punches.Add((r.GetDateTime(0), r.GetString(1)));
        }

        // Collapse bounce re-reads: a punch within the duplicate window of the previous
        // KEPT punch (card held against the reader, double swipe) is dropped.
        var kept = new List<(DateTime PunchAt, string DeviceId)>();
        foreach (var p in punches)
        {
            // The gap is measured against the last kept punch, not the last raw one. Three reads
            // 20 s apart with a 30 s window keep the 1st and 3rd, because the 3rd is 40 s after
            // the 1st.
            if (kept.Count > 0 && (p.PunchAt - kept[^1].PunchAt).TotalSeconds < cfg.DuplicatePunchSeconds) continue;
            kept.Add(p);
        }
        // When every punch is gone, the stored day is deleted and audited, so no stale row
        // survives a re-derive.
        if (kept.Count == 0) return await ClearAsync(conn, staffId, date, userId);

        var checkIn = kept[0].PunchAt;
        // A second punch too close to the first is the same check-in read twice (scan
        // bounce), never a real out-punch, so no check-out is recorded then. Any later
        // punch is a real check-out.
        var checkOut = kept.Count > 1 && (kept[^1].PunchAt - checkIn).TotalMinutes >= cfg.MinOutGapMinutes
                ? (DateTime?)kept[^1].PunchAt : null;
        // The source is the single device id when all kept punches share one, otherwise "MULTI".
        var punchSource = kept.Select(k => k.DeviceId).Distinct().ToList().Count == 1 ? kept[0].DeviceId : "MULTI";

        var shift = await AttendanceCalendar.ResolveShiftAsync(conn, staffId, date);
        var holiday = await AttendanceCalendar.HolidayAsync(conn, date);
        // Late and early minutes and half-day status need a shift that works this date with no
        // holiday. Punches on other days still record check-in and check-out.
        var workDay = shift is not null && shift.WorksOn(date) && holiday is null;

        // Holiday / non-worked day (or no shift): no late or early-leave minutes.
        var late = new LateResult(0, 0, 0);
        if (workDay)
            late = LateCalculator.Compute(shift!, date, checkIn, checkOut, cfg, await PermissionsAsync(conn, staffId, date));

        // Signed minutes: a cross-punch check-out that precedes check-in yields a
        // NEGATIVE value. Floor = truncation toward negative infinity.
        int? workedMinutes = checkOut is { } co ? (int)Math.Floor((co - checkIn).TotalMinutes) : null;
        // Missing-checkout and half-day status are applied only after the settings say the day is
        // closed. Until then an open workday stays "present" with missing_checkout 0.
        var graceSkip = cfg.IsDayClosed(date, DateTime.Now);
        var missingCheckout = graceSkip && workDay && checkOut is null;
        // By operator precedence, && binds tighter than ||, so the half-day test is workDay &&
        // graceSkip && (policy-half-day || below-percent). Example: with a 480-minute shift at 50
        // %, 239 worked minutes gives 23900 < 24000, so the status is half; 240 minutes does not.
        var status = workDay && graceSkip
            && (missingCheckout && cfg.MissingCheckoutPolicy == "half-day"
               || cfg.HalfDayBelowPercent > 0 && workedMinutes is { } mm && shift!.Minutes > 0
                  && mm * 100 < shift.Minutes * cfg.HalfDayBelowPercent)
                ? "half" : "present";

        // Upsert: whole-row rewrite of the deriver-owned day.
        await using (var cmd = conn.CreateCommand("""
            INSERT INTO staff_attendance_day
                (staff_id, AcademicYearID, att_date, status, check_in, check_out, event_count,
                 shift_id, late_minutes, early_leave_minutes, excused_minutes,
                 worked_minutes, punch_source, missing_checkout, updated_by)
            VALUES (@sid, @yid, @d, @status, @cin, @cout, @n,
                    @shift, @late, @early, @excused, @worked, @src, @miss, @uid)
            ON DUPLICATE KEY UPDATE
                status=VALUES(status), check_in=VALUES(check_in), check_out=VALUES(check_out),
                event_count=VALUES(event_count), shift_id=VALUES(shift_id),
                late_minutes=VALUES(late_minutes), early_leave_minutes=VALUES(early_leave_minutes),
                excused_minutes=VALUES(excused_minutes), worked_minutes=VALUES(worked_minutes),
                punch_source=VALUES(punch_source), missing_checkout=VALUES(missing_checkout),
                updated_by=VALUES(updated_by)
            """))
        {
            cmd.Parameters.AddWithValue("@sid", staffId);
            cmd.Parameters.AddWithValue("@yid", year.Value.YearId);
            cmd.Parameters.AddWithValue("@d", date);
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@cin", checkIn);
            cmd.Parameters.AddWithValue("@cout", checkOut);
            cmd.Parameters.AddWithValue("@src", punchSource);
            cmd.Parameters.AddWithValue("@n", kept.Count);
            cmd.Parameters.AddWithValue("@shift", shift?.ShiftID);
            cmd.Parameters.AddWithValue("@late", late.LateMinutes);
            cmd.Parameters.AddWithValue("@early", late.EarlyLeaveMinutes);
            cmd.Parameters.AddWithValue("@excused", late.ExcusedMinutes);
            cmd.Parameters.AddWithValue("@worked", workedMinutes);
            cmd.Parameters.AddWithValue("@miss", missingCheckout ? 1 : 0);
            cmd.Parameters.AddWithValue("@uid", userId);
            await cmd.ExecuteNonQueryAsync();
        }

        // A derived day carries no entered status (that is its own column): clear any
        // legacy entered mirror so the marking views always derive the day fresh.
        await using (var cmd = conn.CreateCommand(
            "UPDATE staff_attendance SET att_status=NULL WHERE StaffID=@sid AND att_date=@d AND att_status IS NOT NULL"))
        {
            cmd.Parameters.AddWithValue("@sid", staffId);
            cmd.Parameters.AddWithValue("@d", date);
            await cmd.ExecuteNonQueryAsync();
        }

        var entered = await ReadStatusAsync(conn, staffId, date);
        return new DerivedDay(staffId, date, true, null, checkIn, checkOut, kept.Count, entered, late.LateMinutes, late.EarlyLeaveMinutes, missingCheckout);
    }

    /// <summary>
    /// Clearing writes an audit row so the deletion of a derived day stays traceable, since the raw
    /// punches alone would not show it.
    /// </summary>
    private static async Task<DerivedDay> ClearAsync(DbConnection conn, int staffId, DateTime date, int? userId)
    {
        await using (var del = conn.CreateCommand(
            "DELETE FROM staff_attendance_day WHERE staff_id=@sid AND att_date=@d"))
        { del.Parameters.AddWithValue("@sid", staffId); del.Parameters.AddWithValue("@d", date); await del.ExecuteNonQueryAsync(); }
        await using (var log = conn.CreateCommand(
            "INSERT INTO staff_attendance_audit_log(StaffID, att_date, action, updated_by) VALUES(@sid, @d, 'derive-clear', @uid)"))
        { log.Parameters.AddWithValue("@sid", staffId); log.Parameters.AddWithValue("@d", date); log.Parameters.AddWithValue("@uid", userId); await log.ExecuteNonQueryAsync(); }
        var entered = await ReadStatusAsync(conn, staffId, date);
        return new DerivedDay(staffId, date, true, null, null, null, 0, entered, 0, 0, false);
    }

    /// <summary>permission_slips rows for local date d as (slip_from, slip_to) TimeSpans.</summary>
    private static async Task<List<(TimeSpan From, TimeSpan To)>> PermissionsAsync(DbConnection conn, int staffId, DateTime date)
    {
        var result = new List<(TimeSpan From, TimeSpan To)>();
        await using var cmd = conn.CreateCommand(
            "SELECT slip_from, slip_to FROM permission_slips WHERE StaffID=@sid AND DATE(slip_date)=@d");
        cmd.Parameters.AddWithValue("@sid", staffId); cmd.Parameters.AddWithValue("@d", date);
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync()) result.Add((r.GetFieldValue<TimeSpan>(0), r.GetFieldValue<TimeSpan>(1)));
        return result;
    }

    private static async Task<string?> ReadStatusAsync(DbConnection conn, int staffId, DateTime date)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT att_status FROM staff_attendance WHERE StaffID=@sid AND att_date=@d");
        cmd.Parameters.AddWithValue("@sid", staffId); cmd.Parameters.AddWithValue("@d", date);
        return await cmd.ExecuteScalarAsync() as string;
    }

    /// <summary>
    /// The academic year for <paramref name="date"/> and its closed flag: the preferred
    /// year when it contains the date, else the preferred year itself, else the current
    /// year from the resolver. Null when no year is found.
    /// </summary>
    public static async Task<(int YearId, bool Closed)?> ResolveYearAsync(DbConnection conn, DateTime date, int? preferred = null)
    {
        // The preferred year is used as it stands only when its range contains the date. Otherwise
        // it is still used as the fallback below, without any date check, so a day outside it
        // takes that year's closed flag.
        if (preferred is > 0)
        {
            await using var cmd = conn.CreateCommand(
                "SELECT AcademicYearID, COALESCE(is_closed,0) FROM academicyears WHERE AcademicYearID=@id AND @d BETWEEN date_from AND date_to");
            cmd.Parameters.AddWithValue("@id", preferred); cmd.Parameters.AddWithValue("@d", date);
            await using var r = await cmd.ExecuteReaderAsync();
            if (await r.ReadAsync()) return (r.GetInt32(0), Convert.ToInt32(r.GetValue(1)) != 0);
        }
        // The current year from the resolver is consulted only when no positive preferred id was
        // given.
        var fallback = preferred is > 0 ? preferred : await School.AcademicYearResolver.CurrentAsync(conn, null);
        if (fallback is not { } fid) return null;
        await using var cmd2 = conn.CreateCommand(
            "SELECT COALESCE(is_closed,0) FROM academicyears WHERE AcademicYearID=@id");
        cmd2.Parameters.AddWithValue("@id", fid);
        var closed = await cmd2.ExecuteScalarAsync();
        // A null scalar means no academicyears row matched, so the result is null and the caller
        // skips the day as academic-year-missing.
        return closed is null or DBNull ? null : (fid, Convert.ToInt32(closed) != 0);
    }

    /// <summary>
    /// Manual edits bypass the deriver, so they are refused for a locked month or for
    /// a day that falls in a closed academic year (unless an edit-window row covers the range).
    /// Returns a message when the edit of [from,to] is refused, else null.
    /// </summary>
    public static async Task<string?> ManualEditLockAsync(DbConnection conn, DateTime from, DateTime to)
    {
        from = from.Date; to = to.Date;
        await using (var lockCmd = conn.CreateCommand(
            "SELECT att_year, att_month FROM attendance_manual_month_lock WHERE key_num BETWEEN @f AND @t LIMIT 1"))
        {
            // Months are keyed as year*12+month so one BETWEEN covers a range that spans a year
            // boundary. Example: 2024-11 gives 24299 and 2025-02 gives 24302.
            lockCmd.Parameters.AddWithValue("@f", from.Year * 12 + from.Month);
            lockCmd.Parameters.AddWithValue("@t", to.Year * 12 + to.Month);
            await using var r = await lockCmd.ExecuteReaderAsync();
            if (await r.ReadAsync())
                return $"ماه {r.GetInt32(0)}/{r.GetInt32(1):00} قفل شده — قبل از ویرایش دستی، آن را باز کنید.";
        }
        // A range that falls inside one attendance_edit_window row passes after the month-lock
        // check alone. Any other range goes through the per-day closed-year scan below.
        await using (var winCmd = conn.CreateCommand(
            "SELECT 1 FROM attendance_edit_window WHERE @f BETWEEN date_from AND date_to AND @t BETWEEN date_from AND date_to LIMIT 1"))
        {
            winCmd.Parameters.AddWithValue("@f", from); winCmd.Parameters.AddWithValue("@t", to);
            var found = await winCmd.ExecuteScalarAsync();
            if (found is not null and not DBNull)
                return null;
        }
        // Each day is resolved one at a time, because a range can straddle two academic years. The
        // first closed day found ends the scan.
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            var y = await ResolveYearAsync(conn, d, null);
            if (y is { Closed: true })
                return $"سال تحصیلی روز {d:yyyy-MM-dd} بندی سنی فعال ندارد (رجوع شود به natural_term_boundaries) و ویرایش دستی مجاز نیست.";
        }
        return null;
    }

    /// <summary>
    /// Payroll-posted months must never be silently rewritten by derive.
    /// Returns true when that month already has a posting.
    /// </summary>
    public static async Task<bool> IsPayrollPostedAsync(DbConnection conn, DateTime date)
    {
        await using var cmd = conn.CreateCommand(
            "SELECT id FROM staff_payroll_sheet_staging WHERE sheet_key_year=@y AND sheet_key_month=@m AND status IN('posted','queued') LIMIT 1");
        cmd.Parameters.AddWithValue("@y", date.Year); cmd.Parameters.AddWithValue("@m", date.Month);
        var v = await cmd.ExecuteScalarAsync();
        return v is not null and not DBNull;
    }

    /// <summary>
    /// Skipped days carry the reason and no times. The flag false tells callers nothing was
    /// written.
    /// </summary>
    private static DerivedDay Skip(int staffId, DateTime date, string reason) =>
        new(staffId, date, false, reason, null, null, 0, null, 0, 0, false);
}
