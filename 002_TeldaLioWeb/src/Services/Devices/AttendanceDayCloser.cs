using System.Data.Common;
using TeldaLio.Web.Data;

namespace TeldaLio.Web.Services.Devices;

/// <summary>
/// Finalises attendance days (the "روز بستن" process).
///
/// At day close every staff member due on that date has the day worked out,
/// and each operation with a shift that day is marked absent or pending
/// according to the absence mode. A day already closed is skipped unless
/// a redo is forced.
/// </summary>
public sealed class AttendanceDayCloser
{
    private readonly MelroliaConnectionFactory db;
    private const int MaxDaysPerRun = 62;

    public AttendanceDayCloser(MelroliaConnectionFactory db) { this.db = db; }

    /// <summary>
    /// Closes every day that is due: from the day after the last closed
    /// one up to yesterday (or today once the day closes). The window
    /// opens at the auto-close start date, capped to a two-month
    /// catch-up; each provisional day is then redone. Safe to call
    /// repeatedly - closed days are skipped.
    /// </summary>
    public async Task<List<DayCloseResult>> RunDueAsync(CancellationToken ct)
    {
        await using var conn = db.CreateConnection();
        await conn.OpenAsync(ct);
        var cfg = await AttendanceSettings.LoadAsync(conn);
        var now = DateTime.Now;
        var today = now.Date;

        await using var maxCmd = conn.CreateCommand(SchemaVersion.SqlAttendanceLastClosedDay);
        var lastObj = await maxCmd.ExecuteScalarAsync(ct);
        DateTime? last = lastObj is DateTime d ? d.Date : null;

        var from = cfg.AutoCloseStartDate ?? today;
        // Starts the day after the last closed day when that is later than the auto-close start.
        // An earlier last close leaves the start date in force.
        if (last.HasValue && last.Value.AddDays(1) > from) from = last.Value.AddDays(1);
        // Today is included only once the configured close time has passed; before that the run
        // stops at yesterday.
        var to = cfg.IsDayClosed(today, now) ? today : today.AddDays(-1);

        // Caps the catch-up at 62 days ending at "to". If 100 days are due, from becomes to minus
        // 61 days, so 62 days close and the older ones are never closed by this method.
        if ((to - from).TotalDays >= MaxDaysPerRun) from = to.AddDays(-(MaxDaysPerRun - 1));

        var results = new List<DayCloseResult>();
        for (var day = from; day <= to; day = day.AddDays(1))
        {
            ct.ThrowIfCancellationRequested();
            results.Add(await CloseAsync(conn, day, cfg, null, force: false));
        }

        // Redo the real day for days an early-morning device auto-post
        // marked provisional, once the day is actually over.
        var provisional = new List<DateTime>();
        await using (var q = conn.CreateCommand(SchemaVersion.SqlAttendanceProvisionalDays))
        {
            // Looks back 62 days from today, not from "from", so provisional days are found even
            // when this run closed nothing.
            q.Parameters.AddWithValue("@d1", today.AddDays(-MaxDaysPerRun));
            q.Parameters.AddWithValue("@d2", to);
            q.Parameters.AddWithValue("@DayCloseTime", cfg.DayCloseTime);
            await using var r = await q.ExecuteReaderAsync(ct);
            while (await r.ReadAsync(ct)) provisional.Add(r.GetDateTime(0));
        }
        // Forced closes run after the normal loop, so a day closed above may be cleared and closed
        // again in the same run and appear twice in the results.
        foreach (var day in provisional)
            results.Add(await CloseAsync(conn, day, cfg, null, force: true));
        return results;
    }

    /// <summary>
    /// Closes one day on request. <paramref name="force"/> redoes a day
    /// that is already closed. Future days cannot be closed.
    /// </summary>
    public async Task<DayCloseResult> CloseDayAsync(DateTime date, int? userId, bool force)
    {
        if (date.Date > DateTime.Today)
            throw new InvalidOperationException("روز آینده قابل بستن نیست.");
        await using var conn = db.CreateConnection();
        await conn.OpenAsync();
        var cfg = await AttendanceSettings.LoadAsync(conn);
        return await CloseAsync(conn, date.Date, cfg, userId, force);
    }

    private static async Task<DayCloseResult> CloseAsync(DbConnection conn, DateTime date,
        AttendanceSettings cfg, int? userId, bool force)
    {
        // A closed day stays closed unless a redo is forced.
        if (!force)
        {
            await using (var check = conn.CreateCommand(SchemaVersion.SqlAttendanceCloseGuard))
            {
                check.Parameters.AddWithValue("@d", date);
                // Any non-null value means a close row exists. A forced redo skips this check
                // entirely.
                if (await check.ExecuteScalarAsync() is not (null or DBNull))
                    return new DayCloseResult(date, false, "این روز قبلاً بسته شده است.", 0, 0, 0, cfg.AbsenceMode);
            }
        }

        // The checks run in this order: outside the school year, then a frozen year, then posted
        // payroll. Each one records the close with zero counts and derives nothing, so the day
        // still counts as closed.
        var year = await StaffAttendanceDeriver.ResolveYearAsync(conn, date);
        if (year == null)
        {
            await RecordAsync(conn, date, cfg.AbsenceMode, 0, 0, userId,
                "خارج از تقویم سال تحصیلی");
            return new DayCloseResult(date, true, "خارج از تقویم سال تحصیلی", 0, 0, 0, cfg.AbsenceMode);
        }
        if (year.Value.Closed)
        {
            await RecordAsync(conn, date, cfg.AbsenceMode, 0, 0, userId,
                "سال تحصیلی مسدود است");
            return new DayCloseResult(date, true, "سال تحصیلی مسدود است", 0, 0, 0, cfg.AbsenceMode);
        }
        if (await StaffAttendanceDeriver.IsPayrollPostedAsync(conn, date))
        {
            await RecordAsync(conn, date, cfg.AbsenceMode, 0, 0, userId,
                $"حقوق {date:yyyy/MM} قطعی شده است");
            return new DayCloseResult(date, true, $"حقوق {date:yyyy/MM} قطعی شده است",
                0, 0, 0, cfg.AbsenceMode);
        }

        // A redo clears what the earlier close derived first.
        if (force)
        {
            // Clearing runs only after the year and payroll checks pass, so a redo never wipes
            // data in a frozen year or a posted month.
            await ExecAsync(conn, SchemaVersion.SqlAttendanceClearShiftSnapshots, date);
            await ExecAsync(conn, SchemaVersion.SqlAttendanceClearDerived, date);
        }

        var userIds = new List<int>();
        await using (var cmd = conn.CreateCommand(SchemaVersion.SqlAttendanceCloseStaff))
        {
            cmd.Parameters.AddWithValue("@d", date);
            // The staff query takes the half-open range from @d up to the next midnight.
            cmd.Parameters.AddWithValue("@n", date.AddDays(1));
            await using var r = await cmd.ExecuteReaderAsync();
            while (await r.ReadAsync()) userIds.Add(r.GetInt32(0));
        }

        foreach (var id in userIds)
            await StaffAttendanceDeriver.DeriveAsync(conn, id, date, cfg, userId);

        int absent = 0, pending = 0;
        string? note = null;
        // A holiday skips absence marking but keeps the staff derivation above, and its title
        // becomes the close note.
        if (await AttendanceCalendar.HolidayAsync(conn, date) is { } holidayTitle)
            note = "تعطیلی: " + holidayTitle;
        else if (cfg.AbsenceMode != AttendanceSettings.AbsenceModeHoliday)
        {
            var opIds = new List<int>();
            await using (var q = conn.CreateCommand(SchemaVersion.SqlAttendancePendingOperations))
            {
                q.Parameters.AddWithValue("@d", date);
                q.Parameters.AddWithValue("@scope", cfg.AbsenceScope);
                await using var r = await q.ExecuteReaderAsync();
                while (await r.ReadAsync()) opIds.Add(r.GetInt32(0));
            }

            foreach (var opId in opIds)
            {
                var s = await AttendanceCalendar.ResolveShiftAsync(conn, opId, date);
                // Operations with no shift, or whose shift does not work this date, are left
                // alone.
                if (s == null || !s.WorksOn(date)) continue;

                if (cfg.AbsenceMode == AttendanceSettings.AbsenceModeAbsent)
                {
                    await using var cmd = conn.CreateCommand(SchemaVersion.SqlAttendanceAutoAbsent);
                    cmd.Parameters.AddWithValue("@op", opId);
                    cmd.Parameters.AddWithValue("@year", year.Value.Item1);
                    cmd.Parameters.AddWithValue("@d", date);
                    cmd.Parameters.AddWithValue("@shift", s.ShiftID);
                    cmd.Parameters.AddWithValue("@u", userId);
                    // An absence is counted only when exactly one row is written, so an existing
                    // mark adds nothing to the count.
                    if (await cmd.ExecuteNonQueryAsync() == 1) absent++;
                }
                else
                {
                    await using var cmd = conn.CreateCommand(SchemaVersion.SqlAttendancePendingFlag);
                    cmd.Parameters.AddWithValue("@op", opId);
                    cmd.Parameters.AddWithValue("@d", date);
                    // Pending counts the affected rows, which may be zero.
                    pending += await cmd.ExecuteNonQueryAsync();
                }
            }
        }

        // The counts are written even when they are zero, because this upsert is what marks the
        // day closed.
        await RecordAsync(conn, date, cfg.AbsenceMode, absent, pending, userId, note);
        return new DayCloseResult(date, true, note, userIds.Count, absent, pending, cfg.AbsenceMode);
    }

    private static async Task RecordAsync(DbConnection conn, DateTime date, string mode,
        int absent, int pending, int? userId, string? note)
    {
        await using var cmd = conn.CreateCommand(SchemaVersion.SqlAttendanceCloseUpsert);
        cmd.Parameters.AddWithValue("@d", date);
        cmd.Parameters.AddWithValue("@mode", mode);
        cmd.Parameters.AddWithValue("@absent", absent);
        cmd.Parameters.AddWithValue("@pending", pending);
        // A null userId is passed through as given; scheduled runs always pass null.
        cmd.Parameters.AddWithValue("@u", userId);
        cmd.Parameters.AddWithValue("@n", note);
        await cmd.ExecuteNonQueryAsync();
    }

    private static async Task ExecAsync(DbConnection conn, string sql, DateTime date)
    {
        await using var cmd = conn.CreateCommand(sql);
        cmd.Parameters.AddWithValue("@d", date);
        await cmd.ExecuteNonQueryAsync();
    }
}
